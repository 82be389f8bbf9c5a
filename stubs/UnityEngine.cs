// Stand-in for the Unity engine: the few engine types the plug-in and the example host use.
using System;

namespace UnityEngine
{
    public class MonoBehaviour
    {
    }

    public static class Application
    {
        public static event Action quitting;

        public static void Quit()
        {
            quitting?.Invoke();
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0.0f, 1.0f);
        }
    }

    /// <summary>
    /// Unity's unscaledDeltaTime is read-only; here the host sets it.
    /// </summary>
    public static class Time
    {
        /// <summary>Set by the host's frame loop to the real time since the last frame.</summary>
        public static float unscaledDeltaTime { get; set; }
    }

    public static class Random
    {
        private static readonly System.Random _random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return _random.Next(minInclusive, maxExclusive);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }

        public bool IsValid()
        {
            return name != null;
        }
    }

    public static class SceneManager
    {
        private static Scene _activeScene;

        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static Scene GetActiveScene()
        {
            return _activeScene;
        }

        /// <summary>
        /// The scene switches and activeSceneChanged fires before this returns, unlike Unity, where
        /// LoadScene completes in the next frame.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            var oldScene = _activeScene;
            _activeScene = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(oldScene, _activeScene);
        }
    }
}
