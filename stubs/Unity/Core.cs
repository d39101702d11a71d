// Stand-in for the Unity engine (UnityEngine): objects, components, their messages and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    // Implemented by serialized non-Object values (UnityEvent) that Instantiate copies with the hierarchy.
    internal interface IInstantiateCopy
    {
        object CopyFor(Func<Object, Object> remap);
    }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        private string _name = "";
        internal bool m_Destroyed;

        public virtual string name { get { return _name; } set { _name = value; } }

        public int GetInstanceID() => _id;

        public override string ToString() => name + " (" + GetType().Name + ")";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;

        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.m_Destroyed, bn = b is null || b.m_Destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        // Assets (meshes, materials) are copied whole; the copy gets its own id.
        internal virtual Object CopyAsset()
        {
            Object o = (Object)MemberwiseClone();
            o._id = ++_nextId;
            return o;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null, true);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Instantiate((Object)original, parent, worldPositionStays);

        private static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null)
            {
                Object copy = original.CopyAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            GameObject clone = Engine.CopyHierarchy(go, parent, worldPositionStays);
            if (original is GameObject) return clone;
            int index = go.m_Components.IndexOf((Component)original);
            return clone.m_Components[index];
        }

        // Destroyed at the end of the frame, as Unity does.
        public static void Destroy(Object obj)
        {
            if (obj != null && !Engine.Pending.Contains(obj)) Engine.Pending.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.DestroyNow();
            else obj.m_Destroyed = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in Engine.All.ToList())
            {
                if (go == null || !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.m_Components)
                    if (c is T t && (!(c is Behaviour b) || b.enabled)) found.Add(t);
            }
            return found.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Transform tr = rect ? new RectTransform() : new Transform();
            tr.m_GameObject = this;
            m_Components.Add(tr);
            Engine.All.Add(this);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        // Used by Instantiate: the copy gets its components from the original.
        internal GameObject(string name, bool active)
        {
            this.name = name;
            _activeSelf = active;
            Engine.All.Add(this);
        }

        public Transform transform => (Transform)m_Components[0];
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            Engine.ActivationChanged(this, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => m_Components.FirstOrDefault(c => type.IsInstanceOfType(c));

        public Component GetComponent(string type) => m_Components.FirstOrDefault(c => c.GetType().Name == type);

        public T[] GetComponents<T>() => m_Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public Component GetComponentInChildren(Type type, bool includeInactive = false)
            => Engine.InChildren(this, includeInactive).FirstOrDefault(c => type.IsInstanceOfType(c));

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Engine.InChildren(this, includeInactive).OfType<T>().ToArray();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void DestroyNow()
        {
            if (m_Destroyed) return;
            foreach (Transform child in transform.Cast<Transform>().ToList()) child.gameObject.DestroyNow();
            bool active = activeInHierarchy;
            foreach (Component c in m_Components.ToList())
            {
                if (active && c is Behaviour b && b.enabled && c.m_Awoken) Engine.Send(c, "OnDisable");
                if (c.m_Awoken) Engine.Send(c, "OnDestroy");
                c.m_Destroyed = true;
            }
            transform.DetachFromParent();
            Engine.All.Remove(this);
            m_Destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken, m_Started;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public override string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        internal virtual void DestroyNow()
        {
            if (m_Destroyed || this is Transform) return;
            if (this is Behaviour b && b.enabled && m_Awoken && gameObject.activeInHierarchy) Engine.Send(this, "OnDisable");
            if (m_Awoken) Engine.Send(this, "OnDestroy");
            gameObject.m_Components.Remove(this);
            m_Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Awoken && gameObject.activeInHierarchy) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_Awoken && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        /// <summary>
        /// This stub has no timeScale, so unscaled time always equals time.
        /// </summary>
        public static float unscaledTime => time;
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920x1080 here, whereas Unity reports the actual screen or window
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        public static void LogException(Exception exception) => Console.WriteLine(exception);
    }

    // Stand-in only: the host's frame loop, the scene's object list and the messages Unity sends.
    public static class Engine
    {
        public const float FrameTime = 1f / 60f;

        // The process's start arguments; a test may set them as a host would have started it.
        public static string[] CommandLine = Environment.GetCommandLineArgs();

        internal static readonly List<GameObject> All = new List<GameObject>();
        internal static readonly List<Object> Pending = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        // One frame: Start, Update and LateUpdate of every active enabled behaviour, then the pending Destroys.
        public static void Step(int frames = 1)
        {
            for (int f = 0; f < frames; f++)
            {
                Time.frameCount++;
                // Every frame lasts exactly 1/60 s here, whereas Unity measures each frame's real
                // duration.
                Time.deltaTime = FrameTime;
                Time.time += FrameTime;
                List<Behaviour> live = Live();
                foreach (Behaviour b in live)
                {
                    if (b.m_Started || !b.isActiveAndEnabled) continue;
                    b.m_Started = true;
                    // A Start that returns IEnumerator is invoked but never iterated, so its body
                    // does not run; Unity runs such a Start as a coroutine.
                    Send(b, "Start");
                }
                foreach (Behaviour b in live) if (b.m_Started && b.isActiveAndEnabled) Send(b, "Update");
                foreach (Behaviour b in live) if (b.m_Started && b.isActiveAndEnabled) Send(b, "LateUpdate");
                foreach (Object o in Pending.ToList()) Object.DestroyImmediate(o);
                Pending.Clear();
            }
        }

        // Destroys every object in the scene at once (a test's fresh scene).
        public static void Reset()
        {
            foreach (GameObject go in All.Where(g => g.transform.parent == null).ToList()) go.DestroyNow();
            Pending.Clear();
        }

        private static List<Behaviour> Live()
        {
            List<Behaviour> list = new List<Behaviour>();
            foreach (GameObject go in All)
                if (go.activeInHierarchy) list.AddRange(go.m_Components.OfType<Behaviour>().Where(b => b.enabled));
            return list.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0).ToList();
        }

        internal static IEnumerable<Component> InChildren(GameObject go, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) yield break;
            foreach (Component c in go.m_Components.ToList()) yield return c;
            foreach (Transform child in go.transform.Cast<Transform>().ToList())
                foreach (Component c in InChildren(child.gameObject, includeInactive)) yield return c;
        }

        // Awake (once), then OnEnable when enabled, per component.
        internal static void Wake(Component c)
        {
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                Send(c, "Awake");
            }
            if (c is Behaviour b && b.enabled && !c.m_Destroyed && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            if (wasActive == go.activeInHierarchy) return;
            foreach (GameObject g in Tree(go).ToList())
            {
                foreach (Component c in g.m_Components.ToList())
                {
                    if (wasActive) { if (c.m_Awoken && c is Behaviour b && b.enabled) Send(c, "OnDisable"); }
                    else if (g.activeInHierarchy) Wake(c);
                }
            }
        }

        private static IEnumerable<GameObject> Tree(GameObject go)
        {
            yield return go;
            foreach (Transform child in go.transform.Cast<Transform>().ToList())
                foreach (GameObject g in Tree(child.gameObject)) yield return g;
        }

        // Messages are found by name at any visibility, on the type or its bases.
        internal static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; m == null && t != null && t != typeof(Component); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }

        // Instantiate: a deep copy whose references inside the copied hierarchy point at the copies.
        internal static GameObject CopyHierarchy(GameObject original, Transform parent, bool worldPositionStays)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            List<(Component, Component)> pairs = new List<(Component, Component)>();
            GameObject root = Shell(original, map, pairs);
            root.name = original.name + "(Clone)";
            Object Remap(Object o) => o != null && map.TryGetValue(o, out Object n) ? n : o;
            foreach ((Component from, Component to) in pairs) CopyFields(from, to, Remap);
            foreach ((Component from, Component to) in pairs)
            {
                if (!(from is Transform ft)) continue;
                Transform tt = (Transform)to;
                tt.m_Parent = ft == original.transform ? null : (Transform)Remap(ft.parent);
                tt.m_Children.AddRange(ft.m_Children.Select(c => (Transform)Remap(c)));
            }
            Transform rt = root.transform;
            if (parent == null) { rt.localPosition = original.transform.position; rt.localRotation = original.transform.rotation; }
            else
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
                if (worldPositionStays) { rt.position = original.transform.position; rt.rotation = original.transform.rotation; }
            }
            if (root.activeInHierarchy) ActivationChanged(root, false);
            return root;
        }

        private static GameObject Shell(GameObject from, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            GameObject go = new GameObject(from.name, from.activeSelf);
            map[from] = go;
            foreach (Component c in from.m_Components)
            {
                Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = go;
                go.m_Components.Add(copy);
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in from.transform) Shell(child.gameObject, map, pairs);
            return go;
        }

        // Copies what Unity serializes: public fields and [SerializeField] ones, arrays and lists element by element.
        private static void CopyFields(object from, object to, Func<Object, Object> remap)
        {
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)) continue;
                    f.SetValue(to, CopyValue(f.GetValue(from), remap));
                }
            }
        }

        private static object CopyValue(object v, Func<Object, Object> remap)
        {
            switch (v)
            {
                case Object o: return remap(o);
                case IInstantiateCopy c: return c.CopyFor(remap);
                case Array a:
                    Array na = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(CopyValue(a.GetValue(i), remap), i);
                    return na;
                case IList l when v.GetType().IsGenericType:
                    IList nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (object e in l) nl.Add(CopyValue(e, remap));
                    return nl;
                // Any other reference, such as a class instance or a dictionary, is shared with
                // the original rather than copied; Unity deep-copies a [Serializable] class and
                // does not carry a dictionary over.
                default: return v;
            }
        }
    }
}
