// Stand-in for the game's network and session: ZNetView and ZDO, ZNetScene, ZRoutedRpc (a call
// reaches every peer, the sender included; here there is one peer, this one) and Game.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public bool Persistent { get; set; } = true;
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    private ZDO _zdo;

    private void Awake() => _zdo = new ZDO { Persistent = m_persistent };

    public ZDO GetZDO() => _zdo;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    internal static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private readonly long _id = 1L;
    private readonly Dictionary<string, Action<long, object[]>> _methods = new Dictionary<string, Action<long, object[]>>();

    public void Register<T1, T2>(string name, Action<long, T1, T2> f) =>
        _methods[name] = (sender, args) => f(sender, (T1)args[0], (T2)args[1]);

    /// <summary>Target 0 is everybody: the only peer here is this one.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if ((targetPeerID == 0L || targetPeerID == _id) && _methods.TryGetValue(methodName, out Action<long, object[]> m)) m(_id, parameters);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        ZRoutedRpc.instance = new ZRoutedRpc();
    }
}
