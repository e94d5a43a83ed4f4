// Plain stand-in for the Unity engine's Component, Behaviour and MonoBehaviour: components of a GameObject;
// MonoBehaviour messages (Awake, OnEnable, OnDisable, OnDestroy) run when their object wakes, sleeps or is destroyed.
using System;
using System.Collections;

namespace UnityEngine
{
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
            // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
            // refuses to destroy a Transform component and logs an error.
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
            if (this is MonoBehaviour script) EngineLoop.StopCoroutinesOf(script);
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
            // The routine starts even when the GameObject is inactive, and it runs to its first
            // yield at once; Unity instead refuses with an error that the game object is inactive.
            return EngineLoop.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => EngineLoop.StopCoroutine(routine);
    }
}
