// Plain stand-in for the Unity engine's player loop: the host calls EngineLoop.Frame() once per frame; it advances
// Time, runs Start/Update, coroutines, LateUpdate, OnGUI (recording the drawn text) and then the
// deferred destroys. MonoBehaviour messages are found by reflection as Unity does, cached per type.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly object Gate = new object();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> Destroys = new List<(Object, float)>();
        private static List<string> _guiLines = new List<string>();
        private static string _guiText = "";
        private static int _frames;

        /// <summary>Number of frames run so far.</summary>
        public static int Frames => _frames;

        /// <summary>The text drawn by GUI.Label/GUI.Box during the last frame's OnGUI, lines joined by '\n', in draw order.</summary>
        public static string GuiText => _guiText;

        /// <summary>Makes Input.GetKeyDown(k) and Input.GetKey(k) true during the next Frame only.</summary>
        public static void PressKey(KeyCode k) => Input.Press(k);

        /// <summary>Runs one frame: Time, Start/Update, coroutines, LateUpdate, OnGUI, deferred destroys.</summary>
        public static void Frame()
        {
            Time.Advance();
            Input.BeginFrame();

            List<MonoBehaviour> scripts = LiveScripts();
            foreach (MonoBehaviour mb in scripts)
            {
                if (Runs(mb) && !mb._started)
                {
                    mb._started = true;
                    object r = Messages.Call(mb, "Start");
                    if (r is IEnumerator e) EngineLoop.StartCoroutine(mb, e);
                }
            }
            foreach (MonoBehaviour mb in scripts)
            {
                if (Runs(mb) && mb._started) Messages.Call(mb, "Update");
            }

            StepCoroutines();

            foreach (MonoBehaviour mb in scripts)
            {
                if (Runs(mb) && mb._started) Messages.Call(mb, "LateUpdate");
            }

            _guiLines = new List<string>();
            // OnGUI is called once per frame here, with no Event, while Unity calls it at least
            // twice a frame (layout and repaint) and once more for each input event. Text drawn on
            // every call is recorded, so a label appears once per frame in GuiText.
            foreach (MonoBehaviour mb in LiveScripts())
            {
                if (Runs(mb) && mb._started && Messages.Has(mb.GetType(), "OnGUI"))
                {
                    GUI.ResetState();
                    Messages.Call(mb, "OnGUI");
                }
            }
            _guiText = string.Join("\n", _guiLines);

            ProcessDestroys();
            Input.EndFrame();
            _frames++;
        }

        internal static void RecordGui(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            _guiLines.Add(text);
        }

        private static bool Runs(MonoBehaviour mb)
            => Object.IsAlive(mb) && mb._awoken && mb.enabled && mb.gameObject != null && mb.gameObject.activeInHierarchy;

        private static List<MonoBehaviour> LiveScripts() => Object.ScriptSnapshot();

        // ---- deferred destroy ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            lock (Gate)
            {
                if (obj._destroyQueued && delay <= 0f)
                {
                    Destroys.RemoveAll(d => ReferenceEquals(d.obj, obj));
                }
                else if (obj._destroyQueued)
                {
                    return;
                }
                obj._destroyQueued = true;
                Destroys.Add((obj, Time.time + Math.Max(0f, delay)));
            }
        }

        private static void ProcessDestroys()
        {
            for (int pass = 0; pass < 16; pass++)
            {
                var ready = new List<Object>();
                lock (Gate)
                {
                    for (int i = Destroys.Count - 1; i >= 0; i--)
                    {
                        if (Destroys[i].at <= Time.time)
                        {
                            ready.Add(Destroys[i].obj);
                            Destroys.RemoveAt(i);
                        }
                    }
                }
                if (ready.Count == 0) return;
                ready.Reverse();
                foreach (Object o in ready)
                {
                    try
                    {
                        if (Object.IsAlive(o)) o.DestroyNow();
                    }
                    catch (Exception ex)
                    {
                        Debug.LogException(ex);
                    }
                }
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            lock (Gate) Coroutines.Add(c);
            Advance(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null) return;
            c.Done = true;
            lock (Gate) Coroutines.Remove(c);
        }

        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            lock (Gate)
            {
                foreach (Coroutine c in Coroutines)
                {
                    if (ReferenceEquals(c.Owner, owner)) c.Done = true;
                }
                Coroutines.RemoveAll(c => c.Done);
            }
        }

        private static void StepCoroutines()
        {
            List<Coroutine> list;
            lock (Gate) list = new List<Coroutine>(Coroutines);
            foreach (Coroutine c in list)
            {
                if (c.Done) continue;
                MonoBehaviour o = c.Owner;
                if (!Object.IsAlive(o) || o.gameObject == null || !o.gameObject.activeInHierarchy)
                {
                    c.Done = true;
                    continue;
                }
                if (c.LastFrame != _frames && c.Ready()) Advance(c);
            }
            lock (Gate) Coroutines.RemoveAll(c => c.Done);
        }

        // Runs the coroutine to its next yield; a coroutine resumes at most once per frame.
        private static void Advance(Coroutine c)
        {
            c.LastFrame = _frames;
            while (!c.Done)
            {
                IEnumerator top = c.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                    c.Done = true;
                    return;
                }
                if (!more)
                {
                    c.Stack.Pop();
                    if (c.Stack.Count == 0)
                    {
                        c.Done = true;
                        return;
                    }
                    continue;
                }
                object cur = top.Current;
                if (cur is IEnumerator nested)
                {
                    c.Stack.Push(nested);
                    continue;
                }
                c.SetWait(cur);
                return;
            }
        }
    }

    // Finds and calls MonoBehaviour messages (Awake, Start, Update, OnGUI, ...) by name, any access, on the type or its bases.
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new Dictionary<(Type, string), MethodInfo>();

        private static MethodInfo Find(Type type, string name)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue((type, name), out MethodInfo m)) return m;
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (MethodInfo mi in t.GetMethods(flags))
                    {
                        if (mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethodDefinition)
                        {
                            if (m == null || mi.GetParameters().Length == 0) m = mi;
                        }
                    }
                    if (m != null) break;
                }
                Cache[(type, name)] = m;
                return m;
            }
        }

        public static bool Has(Type type, string name) => Find(type, name) != null;

        public static object Call(MonoBehaviour target, string name, object arg = null)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            try
            {
                object[] args = m.GetParameters().Length == 0 ? null : new[] { arg };
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
                return null;
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal volatile bool Done;
        internal int LastFrame;
        private object _wait;
        private float _resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Stack.Push(routine);
        }

        internal void SetWait(object w)
        {
            _wait = w;
            if (w is WaitForSeconds ws) _resumeAt = Time.time + ws.Seconds;
        }

        internal bool Ready()
        {
            switch (_wait)
            {
                case null:
                    return true;
                case WaitForSeconds _:
                    return Time.time >= _resumeAt;
                case Coroutine other:
                    return other.Done;
                default:
                    return true;
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    // Yielded like a nested IEnumerator: the coroutine waits while keepWaiting is true.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset()
        {
        }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime;
        private float _until = -1f;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0f) _until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < _until) return true;
                _until = -1f;
                return false;
            }
        }
    }
}
