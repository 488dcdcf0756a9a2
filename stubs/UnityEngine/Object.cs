// Stand-in for the Unity engine: just the members the plugin calls, so it runs here. Objects, GameObjects, components and their lifecycle.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    public class Object
    {
        static int s_nextId;
        [NonSerialized] internal int m_id = ++s_nextId;
        [NonSerialized] internal bool m_destroyed, m_dying;
        [NonSerialized] string m_name = "";

        public virtual string name { get => m_name; set => m_name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        internal void NewIdentity() { m_id = ++s_nextId; m_destroyed = m_dying = false; }

        // A destroyed object equals null, yet stays equal to itself, so it still works as a dictionary key.
        public static bool operator ==(Object x, Object y)
        {
            if ((object)x == null) return (object)y == null || y.m_destroyed;
            if ((object)y == null) return x.m_destroyed;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !(exists == null);
        public override bool Equals(object other) => other == null ? m_destroyed : other is Object o && this == o;
        public override int GetHashCode() => m_id;
        public override string ToString() => m_destroyed ? "null" : name + " (" + GetType().FullName + ")";

        static readonly List<Object> s_pending = new List<Object>();

        // As in the engine, the object goes at the end of the frame: after LateUpdate of the current (or next) EngineLoop.Step.
        public static void Destroy(Object obj)
        {
            if ((object)obj == null || obj.m_destroyed || obj.m_dying) return;
            if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (!s_pending.Contains(obj)) s_pending.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.m_destroyed || obj.m_dying) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            else if (obj is Component c) c.gameObject.DestroyComponent(c);
            else obj.m_destroyed = true;
        }

        internal static void DestroyPending()
        {
            while (s_pending.Count > 0)
            {
                Object obj = s_pending[0];
                s_pending.RemoveAt(0);
                DestroyImmediate(obj);
            }
        }

        // There are no scenes here, so nothing is ever unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            return (T)Cloner.Clone(original, parent, worldPositionStays);
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent = null) where T : Object
        {
            T clone = Instantiate(original, parent, false);
            Transform t = clone is GameObject g ? g.transform : (clone as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return clone;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (go.m_destroyed || (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.m_components)
                    if (c is T t) found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.m_id.CompareTo(b.m_id));
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> m_components = new List<Component>();
        [NonSerialized] internal Transform m_transform;
        [NonSerialized] internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
            : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform())
        {
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        internal GameObject(string name, Transform transform)
        {
            this.name = name;
            Attach(transform);
            s_all.Add(this);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_transform; t != null; t = t.m_parent)
                    if (!t.m_go.m_activeSelf) return false;
                return !m_destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_activeSelf == value || m_destroyed) return;
            m_activeSelf = value;
            RefreshTree();
        }

        // Runs Awake/OnEnable/OnDisable on this object and its children as their active state now asks.
        internal void RefreshTree()
        {
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour mb && !mb.m_dying) mb.Refresh();
            foreach (Transform child in m_transform.m_children.ToArray())
                if (!child.m_go.m_dying) child.m_go.RefreshTree();
        }

        internal void Attach(Component c)
        {
            c.m_go = this;
            if (c is Transform t) { m_transform = t; m_components.Insert(0, t); }
            else m_components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.s_behaviours.Add(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_destroyed) throw new InvalidOperationException("The GameObject has been destroyed.");
            if (componentType == typeof(RectTransform)) { EnsureRect(); return m_transform; }
            if (typeof(Transform).IsAssignableFrom(componentType)) { Debug.LogError("A GameObject can have only one Transform."); return null; }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type type in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (type == typeof(RectTransform)) EnsureRect();
                    else if (type != null && !typeof(Transform).IsAssignableFrom(type) && GetComponent(type) == null) AddComponent(type);
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (c is MonoBehaviour mb) mb.Refresh();
            return c;
        }

        // UI components need a RectTransform: the plain Transform is swapped for one, keeping its place and values.
        internal void EnsureRect()
        {
            Transform old = m_transform;
            if (old is RectTransform) return;
            var rect = new RectTransform();
            rect.m_go = this;
            rect.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rect;
            rect.m_children.AddRange(old.m_children);
            foreach (Transform child in rect.m_children) child.m_parent = rect;
            rect.localRotation = old.localRotation;
            rect.localScale = old.localScale;
            rect.localPosition = old.localPosition;
            m_components[0] = rect;
            m_transform = rect;
            old.m_destroyed = true;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (Component c in m_components)
                if (c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_components)
                if (c is T t) results.Add(t);
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            if (includeInactive || activeInHierarchy)
            {
                T own = GetComponent<T>();
                if (own != null) return own;
            }
            foreach (Transform child in m_transform.m_children)
            {
                T found = child.m_go.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(includeInactive, results);
        }
        void Collect<T>(bool includeInactive, List<T> results)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (Component c in m_components)
                if (c is T t) results.Add(t);
            foreach (Transform child in m_transform.m_children)
                child.m_go.Collect(includeInactive, results);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_transform; t != null; t = t.m_parent)
            {
                if (!includeInactive && !t.m_go.activeInHierarchy) continue;
                T found = t.m_go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal void DestroyComponent(Component c)
        {
            c.m_dying = true;
            if (c is MonoBehaviour mb)
            {
                mb.Refresh();
                if (mb.m_awoken) mb.Send("OnDestroy");
                EngineLoop.s_behaviours.Remove(mb);
            }
            m_components.Remove(c);
            c.m_destroyed = true;
        }

        // Destroys this object, its children and all their components: OnDisable first, then OnDestroy.
        internal void DestroyTree()
        {
            var all = new List<GameObject>();
            Gather(all);
            foreach (GameObject go in all) go.m_dying = true;
            foreach (GameObject go in all)
                foreach (Component c in go.m_components.ToArray())
                {
                    c.m_dying = true;
                    if (c is MonoBehaviour mb) mb.Refresh();
                }
            foreach (GameObject go in all)
                foreach (Component c in go.m_components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_awoken) mb.Send("OnDestroy");
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_components)
                {
                    c.m_destroyed = true;
                    if (c is MonoBehaviour mb) EngineLoop.s_behaviours.Remove(mb);
                }
                s_all.Remove(go);
                go.m_destroyed = true;
            }
            Transform parent = m_transform.m_parent;
            if (parent != null)
            {
                parent.m_children.Remove(m_transform);
                parent.m_go.SendMessageToBehaviours("OnTransformChildrenChanged");
            }
        }
        void Gather(List<GameObject> all)
        {
            if (m_dying) return;
            all.Add(this);
            foreach (Transform child in m_transform.m_children) child.m_go.Gather(all);
        }

        internal void SendMessageToBehaviours(string method)
        {
            foreach (Component c in m_components.ToArray())
                if (c is MonoBehaviour mb && mb.m_onEnabled && !mb.m_dying) mb.Send(method);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_go;

        public GameObject gameObject => m_go;
        public Transform transform => m_go?.m_transform;
        public override string name
        {
            get => m_go != null ? m_go.name : base.name;
            set { if (m_go != null) m_go.name = value; else base.name = value; }
        }

        public Component GetComponent(Type type) => m_go.GetComponent(type);
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_go.GetComponents(results);
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_go.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_go.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_go.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (this is MonoBehaviour mb && m_go != null) mb.Refresh();
            }
        }

        public bool isActiveAndEnabled => m_enabled && m_go != null && !m_dying && m_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        [NonSerialized] internal bool m_awoken, m_started, m_onEnabled;

        // Brings Awake/OnEnable/OnDisable in line with the object's active state and the enabled flag.
        internal void Refresh()
        {
            bool active = !m_dying && m_go != null && m_go.activeInHierarchy;
            if (active && !m_awoken)
            {
                m_awoken = true;
                Send("Awake");
            }
            bool wanted = enabled && !m_dying && m_go != null && m_go.activeInHierarchy;
            if (wanted == m_onEnabled) return;
            m_onEnabled = wanted;
            Send(wanted ? "OnEnable" : "OnDisable");
        }

        // Calls a message method found by name through the type hierarchy, public or not; errors are logged, as the engine does.
        internal void Send(string method)
        {
            Type type = GetType();
            if (!s_messages.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, method)] = info;
            }
            if (info == null) return;
            try { info.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
    }

    // The host's frame step: advances Time, runs pending Start, then Update and LateUpdate on live behaviours, then pending Destroys.
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();

        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (MonoBehaviour b in s_behaviours.ToArray())
                if (b.m_onEnabled && !b.m_dying && !b.m_started)
                {
                    b.m_started = true;
                    b.Send("Start");
                }
            Run("Update");
            Run("LateUpdate");
            Object.DestroyPending();
            Input.EndFrame();
        }

        static void Run(string method)
        {
            foreach (MonoBehaviour b in s_behaviours.ToArray())
                if (b.m_onEnabled && !b.m_dying && b.m_started) b.Send(method);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            // deltaTime is dt times timeScale with no upper cap, whereas Unity limits it by
            // Time.maximumDeltaTime; a host step of 2 s at scale 1 gives a deltaTime of 2 here.
            deltaTime = dt * timeScale;
            time += deltaTime;
            frameCount++;
        }
    }

    // Key and button state the host sets; "down" and "up" last until the end of the next frame step.
    public static class Input
    {
        static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>(), s_down = new HashSet<KeyCode>(), s_up = new HashSet<KeyCode>();

        /// <summary>
        /// Both mouse values have public setters here so the host can feed them, whereas in Unity
        /// they are read-only.
        /// </summary>
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }

        public static void SetKey(KeyCode key, bool down)
        {
            if (down) { if (s_held.Add(key)) s_down.Add(key); }
            else if (s_held.Remove(key)) s_up.Add(key);
        }
        public static void SetMouseButton(int button, bool down) => SetKey(KeyCode.Mouse0 + button, down);

        public static bool GetKey(KeyCode key) => s_held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => s_up.Contains(key);
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);

        internal static void EndFrame()
        {
            s_down.Clear();
            s_up.Clear();
            mouseScrollDelta = Vector2.zero;
        }
    }

    public static class Debug
    {
        /// <summary>
        /// All three log calls only write a prefixed line to the console here, whereas Unity sends
        /// them to its own log and console.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
        public static void LogException(Exception exception) => Console.WriteLine("[Exception] " + exception);
    }
}
