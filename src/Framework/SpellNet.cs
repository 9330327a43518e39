/*
 * Sends effect events to other players through ZRoutedRpc. Handle stores one handler per key.
 * After Game.Start, BindRpcs registers each stored handler under a prefixed RPC name. Broadcast
 * routes a position and a value vector to target 0 under the same name. Handlers must be added
 * before binding, because ones added later are not registered.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace StarlightMagic.Framework;

/// <summary>
/// 魔法の演出を他のプレイヤーへ伝える。キーごとにハンドラを登録し、位置と値（Vector3 2つ）を全員へ送る。
/// </summary>
public static class SpellNet
{
    private const string Prefix = "StarlightMagic_";

    private static readonly Dictionary<string, Action<Vector3, Vector3>> _handlers = new Dictionary<string, Action<Vector3, Vector3>>();

    public static void Handle(string key, Action<Vector3, Vector3> handler)
    {
        // A second handler for the same key replaces the first one.
        _handlers[key] = handler;
    }

    public static bool Broadcast(string key, Vector3 position, Vector3 values)
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        // Returns false without sending while no routed RPC instance exists.
        if (rpc == null)
        {
            return false;
        }

        rpc.InvokeRoutedRPC(0L, Prefix + key, position, values);
        return true;
    }

    internal static void BindRpcs()
    {
        ZRoutedRpc rpc = ZRoutedRpc.instance;
        if (rpc == null)
        {
            return;
        }

        foreach (KeyValuePair<string, Action<Vector3, Vector3>> entry in _handlers)
        {
            Action<Vector3, Vector3> handler = entry.Value;
            rpc.Register<Vector3, Vector3>(Prefix + entry.Key, (sender, position, values) =>
            {
                // A failing handler is logged as a warning instead of throwing out of the RPC
                // callback.
                try
                {
                    handler(position, values);
                }
                catch (Exception e)
                {
                    Plugin.Warn("演出の再生に失敗: " + e.Message);
                }
            });
        }

        Plugin.Log($"演出の同期: {_handlers.Count} 種を登録");
    }
}

[HarmonyPatch(typeof(Game), "Start")]
internal static class SpellNetBindPatch
{
    private static void Postfix()
    {
        SpellNet.BindRpcs();
    }
}
