/*
 * STAND-IN for the Unity engine: the object model. Objects live in a registry until destroyed
 * (then they compare equal to null); GameObjects hold components and a transform hierarchy;
 * AddComponent runs Awake at once on an active object and defers it while inactive. Objects
 * derive from Il2CppSystem.Object, so the plug-in's interop calls (TryCast, Pointer, wrappers
 * built from a pointer) work on them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Only None and HideAndDontSave are declared; Unity's enum also has other flags, such as
    /// HideInHierarchy, NotEditable and DontSave.
    /// </summary>
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public class Object : Il2CppSystem.Object
    {
        private static readonly Dictionary<Type, HashSet<Object>> Registry = new Dictionary<Type, HashSet<Object>>();
        private string _name = "";
        private bool _destroyed;
        private HideFlags _hideFlags;
        internal bool DontDestroy;

        public Object()
        {
            lock (Registry)
            {
                if (!Registry.TryGetValue(GetType(), out var set)) Registry[GetType()] = set = new HashSet<Object>();
                set.Add(this);
            }
        }

        /// <summary>A wrapper of the object registered under the pointer (or a new object when none is).</summary>
        public Object(IntPtr pointer) : base(pointer)
        {
            if (ReferenceEquals(Original, this))
                lock (Registry)
                {
                    if (!Registry.TryGetValue(GetType(), out var set)) Registry[GetType()] = set = new HashSet<Object>();
                    set.Add(this);
                }
        }

        internal Object Self => (Object)Original;

        public string name
        {
            get => Self.NameCore;
            set => Self.NameCore = value;
        }

        internal virtual string NameCore { get => _name; set => _name = value ?? ""; }

        public HideFlags hideFlags { get => Self._hideFlags; set => Self._hideFlags = value; }

        internal bool IsAlive => !Self._destroyed;

        /// <summary>Active for the Find queries: a component counts only on an active GameObject.</summary>
        internal virtual bool ActiveForFind => true;

        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || !a.IsAlive, bn = b is null || !b.IsAlive;
            if (an || bn) return an && bn;
            return a.Pointer == b.Pointer;
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && o.IsAlive;
        public override bool Equals(object o) => o is Object u ? this == u : false;
        public override int GetHashCode() => Pointer.GetHashCode();
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void DontDestroyOnLoad(Object target)
        {
            // This only sets the DontDestroy flag on the object, or on a component's GameObject,
            // and does not check that it is a root. Unity applies DontDestroyOnLoad only to root
            // GameObjects and components on them, and moves them into a separate scene.
            if (target is Component c) c.gameObject.Self.DontDestroy = true;
            else if (target) target.Self.DontDestroy = true;
        }

        /// <summary>Destroyed at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            if (obj) PlayerLoop.QueueDestroy(obj.Self);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.Self.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            if (_destroyed) return;
            _destroyed = true;
            lock (Registry) if (Registry.TryGetValue(GetType(), out var set)) set.Remove(this);
        }

        internal static List<Object> Live(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            lock (Registry)
                foreach (var kv in Registry)
                    if (type.IsAssignableFrom(kv.Key))
                        foreach (var o in kv.Value)
                            if (includeInactive || o.ActiveForFind) found.Add(o);
            found.Sort((a, b) => a.Pointer.ToInt64().CompareTo(b.Pointer.ToInt64()));
            return found;
        }

        public static Object FindObjectOfType(Il2CppSystem.Type type) => Live(type.Managed, false).FirstOrDefault();

        public static Il2CppReferenceArray<Object> FindObjectsOfType(Il2CppSystem.Type type, bool includeInactive) =>
            new Il2CppReferenceArray<Object>(Live(type.Managed, includeInactive).ToArray());

        public static T FindAnyObjectByType<T>() where T : Object => (T)Live(typeof(T), false).FirstOrDefault();

        /// <summary>A copy: a GameObject with its children and components, or an asset with its data (arrays copied).</summary>
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var o = original.Self;
            if (o is GameObject go) return (T)(Object)GameObject.Clone(go, parent);
            if (o is Component c) return (T)(Object)GameObject.Clone(c.gameObject, parent).GetComponent(c.GetType());
            var copy = (Object)Activator.CreateInstance(o.GetType(), true);
            CopyFields(o, copy, null);
            copy.name = o.name + "(Clone)";
            return (T)copy;
        }

        /// <summary>Copies the fields declared below Object (below Component for components); arrays and
        /// lists are copied, references into a cloned hierarchy are mapped to their clones.</summary>
        internal static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            // Every instance field is copied, private ones included, and arrays and lists are
            // copied one level deep. Unity's Instantiate copies only serialized fields, so in
            // Unity a private field without SerializeField keeps its default in the copy.
            for (var t = from.GetType(); t != typeof(Object) && t != typeof(Component) && t != typeof(Transform); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(from);
                    if (v is Array a) v = a.Clone();
                    else if (v is IList l && v.GetType().IsGenericType) v = Activator.CreateInstance(v.GetType(), l);
                    else if (v is Object u && map != null && map.TryGetValue(u, out var m)) v = m;
                    f.SetValue(to, v);
                }
        }
    }

    /// <summary>An asset made in code.</summary>
    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity's CreateInstance also calls the asset's Awake and
        /// OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute
    {
        public readonly string header;
        public HeaderAttribute(string header) { this.header = header; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public enum PrimitiveType { Sphere }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and assets included.</summary>
        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new Il2CppReferenceArray<Object>(Object.Live(type.Managed, true).ToArray());
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private Transform _transform;
        private bool _activeSelf = true;
        /// <summary>
        /// The layer and the tag are plain fields that keep any int and any string. Unity limits
        /// layers to 0 through 31 and throws when a tag that is not defined in the project is
        /// assigned.
        /// </summary>
        public int layer;
        public string tag = "Untagged";

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
            foreach (var t in components) AddComponent(t);
        }

        public GameObject(IntPtr pointer) : base(pointer) { }

        private GameObject G => (GameObject)Self;

        public Transform transform => G._transform;
        public bool activeSelf => G._activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.parent)
                    if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }

        internal override bool ActiveForFind => activeInHierarchy;
        internal IReadOnlyList<Component> Components => G._components;

        public void SetActive(bool value)
        {
            var g = G;
            if (g._activeSelf == value) return;
            g._activeSelf = value;
            if (value && activeInHierarchy) g.WakeTree();
        }

        /// <summary>Runs the Awake deferred while this object or a parent was inactive.</summary>
        private void WakeTree()
        {
            if (!_activeSelf) return;
            foreach (var c in _components.ToList()) c.AwakeOnce();
            foreach (var child in _transform.Children.ToList()) child.gameObject.WakeTree();
        }

        private void Attach(Component c)
        {
            c.Bind(this);
            _components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var g = G;
            if (type == typeof(Transform)) return g._transform;
            if (typeof(RectTransform).IsAssignableFrom(type) || NeedsRect(type))
            {
                g.UseRectTransform();
                if (type == typeof(RectTransform)) return g._transform;
            }
            var c = Create(type);
            g.Attach(c);
            foreach (var req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (var r in req.Types)
                    if (r != null && g.GetComponent(r) == null) g.AddComponent(r);
            if (activeInHierarchy) c.AwakeOnce();
            return c;
        }

        private static bool NeedsRect(Type type) => typeof(Canvas).IsAssignableFrom(type) || typeof(UI.Graphic).IsAssignableFrom(type);

        private static Component Create(Type type)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var plain = type.GetConstructor(flags, null, Type.EmptyTypes, null);
            if (plain != null) return (Component)plain.Invoke(null);
            // An injected type has only the interop constructor; a zero pointer makes a new object.
            var interop = type.GetConstructor(flags, null, new[] { typeof(IntPtr) }, null)
                          ?? throw new MissingMethodException(type.FullName + " has no usable constructor");
            return (Component)interop.Invoke(new object[] { IntPtr.Zero });
        }

        /// <summary>A RectTransform takes the Transform's place, keeping its parent, children and pose.</summary>
        private void UseRectTransform()
        {
            if (_transform is RectTransform) return;
            var old = _transform;
            var rt = new RectTransform();
            rt.Bind(this);
            rt.TakeOver(old);
            _components[_components.IndexOf(old)] = rt;
            _transform = rt;
            old.DestroyNow();
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in G._components) if (c is T t && c.IsAlive) return t;
            return null;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in G._components) if (type.IsInstanceOfType(c) && c.IsAlive) return c;
            return null;
        }

        internal void Detach(Component c) => G._components.Remove(c);

        internal override void DestroyNow()
        {
            if (!IsAlive) return;
            foreach (var child in _transform.Children.ToList()) child.gameObject.DestroyNow();
            _transform.SetParent(null, true);
            foreach (var c in _components.ToList()) c.DestroyNow();
            base.DestroyNow();
        }

        public bool isStatic { get; set; }

        /// <summary>A shape with a mesh filter, a renderer and a fitting collider (the mesh itself is not built).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>(false).FirstOrDefault();

        /// <summary>This object's and its descendants' components of the type, depth first; inactive ones only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            Collect(G, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject g, List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !g.activeInHierarchy) return;
            foreach (var c in g._components) if (c is T t && c.IsAlive) found.Add(t);
            foreach (var child in g._transform.Children) Collect(child.gameObject, found, includeInactive);
        }

        internal T GetComponentInParent<T>() where T : class
        {
            // Every ancestor is searched, active or not; Unity's GetComponentInParent without
            // includeInactive skips inactive GameObjects.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        /// <summary>A copy of the hierarchy under parent (local pose kept); Awake runs on the copy once it is built.</summary>
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(source, map);
            copy.name = source.name + "(Clone)";
            foreach (var kv in map)
                if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, kv.Value, map);
            copy._transform.SetParent(parent, false);
            if (copy.activeInHierarchy) copy.WakeTree();
            return copy;
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag };
            g._activeSelf = false;
            map[src] = g;
            if (src._transform is RectTransform) g.UseRectTransform();
            var st = src._transform;
            g._transform.localPosition = st.localPosition;
            g._transform.localRotation = st.localRotation;
            g._transform.localScale = st.localScale;
            map[st] = g._transform;
            foreach (var c in src._components)
            {
                if (c is Transform || !c.IsAlive) continue;
                var nc = Create(c.GetType());
                g.Attach(nc);
                map[c] = nc;
            }
            foreach (var child in st.Children)
                CloneTree(child.gameObject, map)._transform.SetParent(g._transform, false);
            g._activeSelf = src._activeSelf;
            return g;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type[] Types;
        public RequireComponent(Type type) { Types = new[] { type }; }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        private bool _awoken;

        public Component() { }
        public Component(IntPtr pointer) : base(pointer) { }

        internal Component C => (Component)Self;

        internal void Bind(GameObject go) => _gameObject = go;

        public GameObject gameObject => C._gameObject;
        public Transform transform => C._gameObject?.transform;

        internal override string NameCore
        {
            get => _gameObject != null ? _gameObject.name : base.NameCore;
            set { if (_gameObject != null) _gameObject.name = value; else base.NameCore = value; }
        }

        internal override bool ActiveForFind => _gameObject == null || _gameObject.activeInHierarchy;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void AwakeOnce()
        {
            if (_awoken || !IsAlive) return;
            _awoken = true;
            PlayerLoop.Message(this, "Awake");
        }

        internal override void DestroyNow()
        {
            if (!IsAlive) return;
            base.DestroyNow();
            _gameObject?.Detach(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled { get => ((Behaviour)Self)._enabled; set => ((Behaviour)Self)._enabled = value; }
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Transform : Component, IEnumerable
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();

        internal Transform() { }

        internal List<Transform> Children => _children;

        /// <summary>Copies parent, children and local pose from the transform this one replaces.</summary>
        internal void TakeOver(Transform old)
        {
            _localPosition = old._localPosition;
            _localRotation = old._localRotation;
            _localScale = old._localScale;
            _parent = old._parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(old)] = this;
            foreach (var c in old._children) { c._parent = this; _children.Add(c); }
            old._children.Clear();
            old._parent = null;
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public Transform Find(string n)
        {
            // A child matches only when its name equals the whole string, and only direct children
            // are searched. Unity's Transform.Find also takes a path such as a/b and searches
            // deeper.
            foreach (var c in _children) if (c.name == n) return c;
            return null;
        }

        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t._parent) if (t == p) return true;
            return false;
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (p != null && gameObject != null && gameObject.activeInHierarchy)
                PlayerLoop.WakeSubtree(gameObject);
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = _parent == null ? p : _parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(_localRotation) * (local - _localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        /// <summary>
        /// A Transform passed to Destroy or DestroyImmediate is marked destroyed and removed from
        /// its GameObject's component list. Unity refuses to destroy a Transform component.
        /// </summary>
        internal override void DestroyNow()
        {
            // A transform goes only with its GameObject (or when a RectTransform replaces it).
            base.DestroyNow();
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f);
        public Vector2 anchoredPosition;

        internal RectTransform() { }

        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * pivot;
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += d * (Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += d * pivot;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float smoothDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        private static string _persistentDataPath;
        internal static bool QuitRequested;

        /// <summary>
        /// This is a fixed string, and isEditor and isBatchMode are fixed to false; in Unity all
        /// three report the running player.
        /// </summary>
        public static string unityVersion => "6000.0.40f1";
        public static bool isEditor => false;
        public static bool isBatchMode => false;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }

        /// <summary>A writable folder on this machine; a host may point it elsewhere before the game starts.</summary>
        public static string persistentDataPath
        {
            get
            {
                // The default folder is built from the machine's local application data folder, or
                // the temp folder, not from Unity's company and product names. Unity's
                // persistentDataPath cannot be set, and this one is created on every read.
                if (_persistentDataPath == null)
                {
                    var home = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (string.IsNullOrEmpty(home)) home = System.IO.Path.GetTempPath();
                    _persistentDataPath = System.IO.Path.Combine(home, "unity-standin", "persistent");
                }
                System.IO.Directory.CreateDirectory(_persistentDataPath);
                return _persistentDataPath;
            }
            set => _persistentDataPath = value;
        }

        /// <summary>
        /// Only a flag is raised; in a Unity player Quit shuts the application down.
        /// </summary>
        public static void Quit() => QuitRequested = true;
    }
}
