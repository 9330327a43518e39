// Stand-in for Unity's engine core: objects, the GameObject / Component / Transform tree,
// Instantiate and Destroy, the frame loop with Awake, Start, Update and coroutines, Time and Input.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        private string _name = "";

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public Object()
        {
            Engine.All.Add(this);
        }

        internal virtual bool Alive => !m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || !a.Alive;
            bool bNull = b is null || !b.Alive;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override string ToString() => name;

        public static void Destroy(Object obj, float t = 0f) => Engine.ScheduleDestroy(obj, t);

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, false, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Engine.Clone(original, false, position, rotation);

        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_destroyed = false;
            Engine.All.Add(copy);
            return copy;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_isPrefab;
        private bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.gameObject = this;
            m_components.Add(t);
            Engine.Objects.Add(this);
        }

        public Transform transform => (Transform)m_components[0];
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool InScene => !m_destroyed && !transform.root.gameObject.m_isPrefab;

        /// <summary>
        /// Only the flag changes here, whereas Unity runs Awake on a first activation and sends
        /// OnEnable and OnDisable, so a behaviour added while inactive never gets Awake in this
        /// stub.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            if (InScene) Engine.Awake(c);
            return c;
        }

        public T GetComponent<T>() => m_components.Where(c => c.Alive).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => m_components.Where(c => c.Alive).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.m_children) Collect(child, includeInactive, found);
        }

        /// <summary>
        /// Inactive GameObjects are searched too, while Unity's overload without includeInactive
        /// skips components on inactive objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>
        /// Every shape gets a BoxCollider and no MeshFilter here, whereas Unity adds a MeshFilter
        /// and a collider matching the shape, such as a SphereCollider for a sphere.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject?.name ?? "";
            set => gameObject.name = value;
        }
        internal override bool Alive => !m_destroyed && gameObject != null && !gameObject.m_destroyed;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public override string ToString() => name;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling this sends no OnEnable or OnDisable as Unity does; here it only gates Start and
        /// Update in the loop.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartRoutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake is not called on the new instance here, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
        internal float WaitUntil;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public sealed class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => m_parent != null && m_parent.Alive ? m_parent : null;
            set => SetParent(value, true);
        }

        public Transform root => parent == null ? this : parent.root;

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = newParent;
            newParent?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.All.OfType<T>().Where(o => o.Alive).ToArray();
    }

    /// <summary>The engine's loop: behaviours, coroutines and the destroy queue.</summary>
    internal static class Engine
    {
        internal static readonly HashSet<Object> All = new HashSet<Object>();
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> Doomed = new List<(Object, float)>();
        private static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal static Action<string> Error = System.Console.Error.WriteLine;

        internal static void Call(Component c, string message)
        {
            Type type = c.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(type, message)] = m;
            }
            if (m == null) return;
            try
            {
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Error($"{type.Name}.{message}: {e.InnerException}");
            }
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour && c.gameObject.activeInHierarchy) Call(c, "Awake");
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner, Routine = routine };
            if (Advance(co)) Routines.Add(co);
            return co;
        }

        private static bool Advance(Coroutine co)
        {
            try
            {
                if (!co.Routine.MoveNext()) return false;
            }
            catch (Exception e)
            {
                Error("Coroutine: " + e);
                return false;
            }
            // Only WaitForSeconds delays. Any other yielded value resumes on the next step,
            // including a Coroutine from a nested StartCoroutine, which Unity waits on until it
            // finishes.
            co.WaitUntil = co.Routine.Current is WaitForSeconds w ? Time.time + w.Seconds : 0f;
            return true;
        }

        internal static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Input.Down.Clear();
            Input.Down.UnionWith(Input.Pressed);
            Input.Pressed.Clear();

            foreach (GameObject go in Objects.ToList())
            {
                if (!go.InScene || !go.activeInHierarchy) continue;
                foreach (MonoBehaviour mb in go.m_components.OfType<MonoBehaviour>().ToList())
                {
                    if (!mb.Alive || !mb.enabled) continue;
                    if (Started.Add(mb)) Call(mb, "Start");
                    if (mb.Alive) Call(mb, "Update");
                }
            }

            foreach (Coroutine co in Routines.ToList())
            {
                // Coroutines end here only when the owner is destroyed, whereas Unity also stops
                // them when the owner's GameObject is deactivated.
                if (!co.Owner.Alive)
                {
                    Routines.Remove(co);
                    continue;
                }
                if (Time.time + 1e-4f < co.WaitUntil) continue;
                if (!Advance(co)) Routines.Remove(co);
            }

            foreach ((Object obj, float at) in Doomed.ToList())
            {
                if (at > Time.time + 1e-4f) continue;
                Doomed.Remove((obj, at));
                DestroyNow(obj);
            }
            Input.Down.Clear();
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            if (obj is null) return;
            Doomed.Add((obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToList())
                {
                    if (c is MonoBehaviour) Call(c, "OnDestroy");
                    c.m_destroyed = true;
                    All.Remove(c);
                }
                go.transform.m_parent?.m_children.Remove(go.transform);
                Objects.Remove(go);
            }
            else if (obj is Component comp)
            {
                if (comp is MonoBehaviour) Call(comp, "OnDestroy");
                // Nothing stops a Transform from being removed here, though Unity refuses to
                // destroy one; GameObject.transform reads the first component.
                comp.gameObject.m_components.Remove(comp);
            }
            obj.m_destroyed = true;
            All.Remove(obj);
        }

        /// <summary>Clones an object: a GameObject with its children and its components' fields.</summary>
        internal static Object Clone(Object original, bool asPrefab, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is not GameObject source)
            {
                // Copies of objects other than a GameObject keep the original name, while Unity's
                // Instantiate appends (Clone) to every copy.
                Object copy = original.ShallowCopy();
                map[original] = copy;
                CopyFields(copy, map);
                return copy;
            }

            var clones = new List<Component>();
            GameObject root = CloneTree(source.transform, null, map, clones);
            root.name = asPrefab ? source.name : source.name + "(Clone)";
            root.m_isPrefab = asPrefab;
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            foreach (Component c in clones) CopyFields(c, map);
            if (!asPrefab)
            {
                foreach (Component c in clones.ToList()) Awake(c);
            }
            return root;
        }

        private static GameObject CloneTree(Transform source, Transform parent, Dictionary<object, object> map, List<Component> clones)
        {
            var go = new GameObject(source.gameObject.name) { layer = source.gameObject.layer };
            go.SetActive(source.gameObject.activeSelf);
            go.m_isPrefab = true;
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = source.localPosition;
            go.transform.localRotation = source.localRotation;
            go.transform.localScale = source.localScale;
            map[source.gameObject] = go;
            map[source] = go.transform;
            foreach (Component c in source.gameObject.m_components.Skip(1))
            {
                var copy = (Component)c.ShallowCopy();
                copy.gameObject = go;
                go.m_components.Add(copy);
                map[c] = copy;
                clones.Add(copy);
            }
            foreach (Transform child in source.m_children.ToList()) CloneTree(child, go.transform, map, clones);
            go.m_isPrefab = false;
            return go;
        }

        private static void CopyFields(object target, Dictionary<object, object> map)
        {
            for (Type t = target.GetType(); t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                // Every instance field is copied, private ones included, whereas Unity's
                // Instantiate carries over only serialized fields and leaves the rest at their
                // initial values.
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                    f.SetValue(target, Copy(f.GetValue(target), map));
                }
            }
        }

        internal static object CopyValue(object value) => Copy(value, new Dictionary<object, object>(ReferenceEqualityComparer.Instance));

        private static object Copy(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out object mapped)) return mapped;
            Type type = value.GetType();
            if (value is Object || value is string || value is Delegate || type.IsValueType) return value;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                map[value] = copy;
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(array.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (object item in list) copy.Add(Copy(item, map));
                return copy;
            }
            if (value is IDictionary dict && type.IsGenericType)
            {
                var copy = (IDictionary)Activator.CreateInstance(type);
                map[value] = copy;
                foreach (DictionaryEntry e in dict) copy[e.Key] = Copy(e.Value, map);
                return copy;
            }
            if (type.Assembly != typeof(Engine).Assembly && (type.Attributes & TypeAttributes.Serializable) == 0) return value;
            if (type.Assembly.GetName().Name.StartsWith("System")) return value;
            object clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
            map[value] = clone;
            CopyFields(clone, map);
            return clone;
        }
    }
}
