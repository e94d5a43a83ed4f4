// Plain stand-in for the Unity engine's Debug and Time: Debug writes to standard output (thread-safe), Time follows
// the real clock as EngineLoop.Frame advances it.
using System;
using System.Diagnostics;

namespace UnityEngine
{
    public static class Debug
    {
        private static readonly object Gate = new object();

        private static void Write(string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (Gate) Console.Out.WriteLine(prefix + text);
        }

        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);
        public static void LogException(Exception exception) => Write("[Exception] ", exception);
    }

    public static class Time
    {
        private const float MaximumDeltaTime = 0.33333334f;
        /// <summary>
        /// The stopwatch starts when Time is first touched, so realtimeSinceStartup counts from
        /// then, not from the start of the player as in Unity.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _lastReal;
        private static float _time;
        private static float _deltaTime = 0.02f;
        private static float _unscaledDeltaTime = 0.02f;
        private static int _frameCount;

        public static float time => _time;
        public static float deltaTime => _deltaTime;
        public static float unscaledDeltaTime => _unscaledDeltaTime;
        public static int frameCount => _frameCount;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;

        internal static void Advance()
        {
            double now = Clock.Elapsed.TotalSeconds;
            float real = _frameCount == 0 ? 0.02f : (float)(now - _lastReal);
            _lastReal = now;
            _unscaledDeltaTime = real;
            _deltaTime = Math.Min(real, MaximumDeltaTime);
            _time += _deltaTime;
            _frameCount++;
        }
    }
}
