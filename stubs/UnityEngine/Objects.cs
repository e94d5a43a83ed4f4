// Plain stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, Resources): every object is tracked while alive, destroyed objects compare == null,
// Destroy is deferred to the end of the frame, Instantiate clones shallowly, messages run as Unity orders them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object
    {
        private static int _nextId;
        internal static readonly object Gate = new object();
        private static readonly Dictionary<int, Object> Live = new Dictionary<int, Object>();
        private static readonly SortedDictionary<int, MonoBehaviour> LiveScripts = new SortedDictionary<int, MonoBehaviour>();

        private int _id;
        private string _name = "";
        internal bool _destroyed;
        internal bool _destroyQueued;

        public HideFlags hideFlags;

        public Object()
        {
            Register();
        }

        private void Register()
        {
            _id = Interlocked.Increment(ref _nextId);
            _destroyed = false;
            _destroyQueued = false;
            lock (Gate)
            {
                Live[_id] = this;
                if (this is MonoBehaviour mb) LiveScripts[_id] = mb;
            }
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public int GetInstanceID() => _id;

        internal static bool IsAlive(Object o) => (object)o != null && !o._destroyed;

        // Unity's null semantics: a destroyed object equals null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = !IsAlive(a), bn = !IsAlive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && !IsAlive(this));
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal static List<Object> Snapshot()
        {
            lock (Gate) return new List<Object>(Live.Values);
        }

        // Live MonoBehaviours in creation order, for the frame loop.
        internal static List<MonoBehaviour> ScriptSnapshot()
        {
            lock (Gate) return new List<MonoBehaviour>(LiveScripts.Values);
        }

        internal void MarkDestroyed()
        {
            _destroyed = true;
            lock (Gate)
            {
                Live.Remove(_id);
                LiveScripts.Remove(_id);
            }
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            MarkDestroyed();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            // Single scene in this stand-in: objects already live until destroyed.
        }

        internal Object CloneRaw()
        {
            var c = (Object)MemberwiseClone();
            c.Register();
            return c;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)Instantiate((Object)original, parent, false);

        public static Object Instantiate(Object original)
        {
            return CloneObject(original, null, false, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            return CloneObject(original, null, false, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            return CloneObject(original, parent, true, position, rotation);
        }

        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            return CloneObject(original, parent, worldPositionStays, null, null);
        }

        private static Object CloneObject(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                return original.CloneRaw();
            }
            var map = new Dictionary<Component, Component>();
            GameObject clone = GameObject.CloneTree(srcGo, map);
            clone.name = srcGo.name + "(Clone)";
            Transform t = clone.transform;
            if (parent != null) t.SetParent(parent, worldStays);
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;
            clone.WakeTree();
            if (original is Component oc && map.TryGetValue(oc, out Component cc)) return cc;
            return clone;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            Object[] all = FindObjectsOfType(typeof(T));
            var res = new T[all.Length];
            for (int i = 0; i < all.Length; i++) res[i] = (T)all[i];
            return res;
        }

        // Live objects of the type; components and GameObjects only when active in the hierarchy (as Unity does).
        public static Object[] FindObjectsOfType(Type type)
        {
            var res = new List<Object>();
            foreach (Object o in Snapshot())
            {
                if (!type.IsInstanceOfType(o) || o._destroyed) continue;
                if (o is Component c && (c.gameObject == null || !c.gameObject.activeInHierarchy)) continue;
                if (o is Behaviour b && !b.enabled) continue;
                if (o is GameObject g && !g.activeInHierarchy) continue;
                res.Add(o);
            }
            res.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return res.ToArray();
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            var res = new List<Object>();
            foreach (Object o in Object.Snapshot())
            {
                if (type.IsInstanceOfType(o) && !o._destroyed) res.Add(o);
            }
            res.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return res.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        private Transform _transform;

        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        // For cloning: no Transform yet.
        private GameObject(bool bare)
        {
        }

        public Transform transform => _transform;
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed || !_activeSelf) return false;
                Transform p = _transform?.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (!was && now) WakeTree();
            else if (was && !now) SleepTree();
        }

        private void Attach(Component c)
        {
            c._gameObject = this;
            lock (_components) _components.Add(c);
        }

        internal List<Component> ComponentList()
        {
            lock (_components) return new List<Component>(_components);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return _transform;
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(req.Type) == null) AddComponent(req.Type);
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in ComponentList())
            {
                if (IsAlive(c) && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            var res = new List<T>();
            foreach (Component c in ComponentList())
            {
                if (IsAlive(c) && c is T t) res.Add(t);
            }
            return res.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var res = new List<Component>();
            CollectChildren(typeof(T), includeInactive, res);
            var arr = new T[res.Count];
            for (int i = 0; i < arr.Length; i++) arr[i] = (T)(object)res[i];
            return arr;
        }

        private void CollectChildren(Type type, bool includeInactive, List<Component> res)
        {
            if (_destroyed || (!includeInactive && !activeInHierarchy)) return;
            foreach (Component c in ComponentList())
            {
                if (IsAlive(c) && type.IsInstanceOfType(c)) res.Add(c);
            }
            foreach (Transform ch in _transform.ChildList())
            {
                ch.gameObject.CollectChildren(type, includeInactive, res);
            }
        }

        // Awake (once) and OnEnable for the components of this GameObject and its active children.
        internal void WakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in ComponentList())
            {
                if (IsAlive(c) && c._gameObject == this) c.Wake();
            }
            foreach (Transform ch in _transform.ChildList())
            {
                ch.gameObject.WakeTree();
            }
        }

        internal void SleepTree()
        {
            foreach (Component c in ComponentList())
            {
                if (IsAlive(c)) c.Sleep();
            }
            foreach (Transform ch in _transform.ChildList())
            {
                if (ch.gameObject._activeSelf) ch.gameObject.SleepTree();
            }
        }

        internal static GameObject CloneTree(GameObject src, Dictionary<Component, Component> map)
        {
            var go = new GameObject(true);
            go.name = src.name;
            go.layer = src.layer;
            go.tag = src.tag;
            go.hideFlags = src.hideFlags;
            go._activeSelf = src._activeSelf;
            foreach (Component c in src.ComponentList())
            {
                if (!IsAlive(c)) continue;
                var copy = (Component)c.CloneRaw();
                copy.ResetForClone();
                go.Attach(copy);
                map[c] = copy;
                if (copy is Transform tr) go._transform = tr;
            }
            foreach (Transform ch in src._transform.ChildList())
            {
                if (!IsAlive(ch)) continue;
                GameObject cg = CloneTree(ch.gameObject, map);
                cg._transform.AttachTo(go._transform);
            }
            return go;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (activeInHierarchy) SleepTree();
            foreach (Transform ch in _transform.ChildList())
            {
                ch.gameObject.DestroyNow();
            }
            foreach (Component c in ComponentList())
            {
                if (!IsAlive(c)) continue;
                if (c is MonoBehaviour mb && mb._awoken) Messages.Call(mb, "OnDestroy");
                c.MarkDestroyed();
            }
            _transform.AttachTo(null);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;

        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set
            {
                if (_gameObject != null) _gameObject.name = value;
                else base.name = value;
            }
        }

        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        public bool CompareTag(string t) => _gameObject.tag == t;
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual void Wake()
        {
        }

        internal virtual void Sleep()
        {
        }

        internal virtual void ResetForClone()
        {
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is Transform)
            {
                _gameObject?.DestroyNow();
                return;
            }
            if (this is MonoBehaviour mb && mb._awoken)
            {
                if (mb.enabled && _gameObject != null && _gameObject.activeInHierarchy) Messages.Call(mb, "OnDisable");
                Messages.Call(mb, "OnDestroy");
            }
            if (_gameObject != null) lock (_gameObject._components) _gameObject._components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && mb._awoken && gameObject != null && gameObject.activeInHierarchy)
                {
                    Messages.Call(mb, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _started;

        internal override void Wake()
        {
            if (!_awoken)
            {
                _awoken = true;
                Messages.Call(this, "Awake");
            }
            if (enabled && IsAlive(this) && gameObject.activeInHierarchy) Messages.Call(this, "OnEnable");
        }

        internal override void Sleep()
        {
            if (_awoken && enabled) Messages.Call(this, "OnDisable");
            EngineLoop.StopCoroutinesOf(this);
        }

        internal override void ResetForClone()
        {
            _awoken = false;
            _started = false;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            return EngineLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(routine);
        public void StopAllCoroutines() => EngineLoop.StopCoroutinesOf(this);
    }

    public class Transform : Component, IEnumerable
    {
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;
        private Transform _parent;
        private List<Transform> _children = new List<Transform>();

        internal Transform()
        {
        }

        internal List<Transform> ChildList()
        {
            lock (_children) return new List<Transform>(_children);
        }

        internal override void ResetForClone()
        {
            _parent = null;
            _children = new List<Transform>();
        }

        // Re-parent keeping local values.
        internal void AttachTo(Transform p)
        {
            if (_parent != null) lock (_parent._children) _parent._children.Remove(this);
            _parent = p;
            if (p != null) lock (p._children) p._children.Add(this);
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public int childCount
        {
            get { lock (_children) return _children.Count; }
        }

        public Transform GetChild(int index)
        {
            lock (_children) return _children[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this) return;
            Vector3 wp = position;
            Quaternion wr = rotation;
            Vector3 ws = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            AttachTo(p);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                Vector3 ps = p != null ? p.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (!wasActive && nowActive) gameObject.WakeTree();
            else if (wasActive && !nowActive) gameObject.SleepTree();
        }

        private static float Div(float a, float b) => b != 0f ? a / b : a;

        public Transform Find(string n)
        {
            string[] parts = n.Split('/');
            Transform t = this;
            foreach (string part in parts)
            {
                Transform next = null;
                foreach (Transform c in t.ChildList())
                {
                    if (c.name == part)
                    {
                        next = c;
                        break;
                    }
                }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => ChildList().GetEnumerator();

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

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

        public Vector3 lossyScale
        {
            get => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }

    }

    // Makes AddComponent add the named component first, as in Unity.
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public RequireComponent(Type type)
        {
            Type = type;
        }

        internal Type Type { get; }
    }
}
