// Plain stand-in for the Unity engine's GameObject: a named, tagged holder of components with a Transform,
// active or not; AddComponent wakes components (Awake, OnEnable) on active objects, SetActive wakes or sleeps the tree.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        private Transform _transform;

        /// <summary>
        /// Any string is accepted here. Unity throws when a tag is set that is not defined in the
        /// tag manager.
        /// </summary>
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
            // Activity counts from the searched object down, so a prefab template under an inactive holder is
            // searched as Unity searches a prefab asset.
            if (_destroyed || (!includeInactive && !_activeSelf)) return;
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
}
