// Plain stand-in for the Unity engine's Debug, Time and Application: Debug writes to standard output (thread-safe),
// Time follows the real clock as EngineLoop.Frame advances it, Application describes a headless player.
using System;
using System.Diagnostics;
using System.IO;

namespace UnityEngine
{
    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4,
    }

    public static class Debug
    {
        private static readonly object Gate = new object();

        public static bool isDebugBuild => false;

        private static void Write(string prefix, object message)
        {
            string text = message == null ? "Null" : message.ToString();
            lock (Gate) Console.Out.WriteLine(prefix + text);
        }

        public static void Log(object message) => Write("", message);
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("[Warning] ", message);
        public static void LogWarning(object message, Object context) => Write("[Warning] ", message);
        public static void LogError(object message) => Write("[Error] ", message);
        public static void LogError(object message, Object context) => Write("[Error] ", message);
        public static void LogException(Exception exception) => Write("[Exception] ", exception);
        public static void LogException(Exception exception, Object context) => Write("[Exception] ", exception);
        public static void LogFormat(string format, params object[] args) => Write("", string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write("[Warning] ", string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write("[Error] ", string.Format(format, args));

        public static void DrawLine(Vector3 start, Vector3 end)
        {
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f)
        {
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _lastReal;
        private static float _time;
        private static float _unscaledTime;
        private static float _deltaTime = 0.02f;
        private static float _unscaledDeltaTime = 0.02f;
        private static int _frameCount;

        public static float timeScale = 1f;
        public static float maximumDeltaTime = 0.33333334f;
        public static float fixedDeltaTime = 0.02f;

        public static float time => _time;
        public static float unscaledTime => _unscaledTime;
        public static float timeSinceLevelLoad => _time;
        public static float deltaTime => _deltaTime;
        public static float unscaledDeltaTime => _unscaledDeltaTime;
        public static float smoothDeltaTime => _deltaTime;
        public static int frameCount => _frameCount;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;

        internal static void Advance()
        {
            double now = Clock.Elapsed.TotalSeconds;
            float real = _frameCount == 0 ? 0.02f : (float)(now - _lastReal);
            _lastReal = now;
            _unscaledDeltaTime = real;
            _unscaledTime += real;
            _deltaTime = Math.Min(real, maximumDeltaTime) * timeScale;
            _time += _deltaTime;
            _frameCount++;
        }
    }

    public enum RuntimePlatform
    {
        LinuxPlayer = 13,
        LinuxServer = 47,
    }

    public static class Application
    {
        private static string _persistentDataPath;

        public static bool isBatchMode = true;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground = true;
        public static int targetFrameRate = -1;
        public static string version = "0.0.0";
        public static string unityVersion => "2022.3.0f1";
        public static string productName = "Valheim";
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static string dataPath => Path.Combine(AppContext.BaseDirectory, "valheim_Data");
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");

        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath == null)
                {
                    string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    _persistentDataPath = Path.Combine(home, ".config", "unity3d", "IronGate", "Valheim");
                }
                return _persistentDataPath;
            }
            set => _persistentDataPath = value;
        }

        public static event Action quitting;

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            quitting?.Invoke();
            QuitRequested = true;
            ExitCode = exitCode;
        }

        // Host-facing: set when the game asked to quit.
        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }
    }
}
