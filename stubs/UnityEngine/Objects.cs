// Plain stand-in for the Unity engine's UnityEngine.Object and Resources: every object is tracked while alive,
// destroyed objects compare == null, Destroy is deferred to the end of the frame, Instantiate clones a GameObject
// shallowly (components copied member by member, children cloned), FindObjectsOfType looks over live objects.
using System;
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

        /// <summary>
        /// allowDestroyingAssets is ignored here, so any live object is destroyed at once, while
        /// Unity refuses to destroy assets unless this argument is true.
        /// </summary>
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
                // A non-GameObject original is copied by MemberwiseClone, so list and array fields
                // end up shared by the original and the copy. Unity's Instantiate copies
                // serialized collections instead, so each copy gets its own.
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
            // Results are sorted by instance ID, which here is creation order because IDs come
            // from an incrementing counter. Unity does not guarantee any order for this lookup.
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
