// Plain stand-in for the Unity engine's UnityEngine.SceneManagement (one scene that is always loaded) and
// UnityEngine.Profiling (sampling markers that do nothing).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "main";
        public bool isLoaded => true;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name)
        {
        }

        public static void EndSample()
        {
        }
    }
}
