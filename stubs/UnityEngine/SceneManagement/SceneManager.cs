// Part of the engine stand-in: the one scene and the scene events.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    /// <summary>
    /// Scene values wrap Engine's active scene data, and a null data gives an invalid scene with
    /// handle zero. LoadScene only records the name for Engine, which raises sceneLoaded and
    /// sceneUnloaded itself.
    /// </summary>
    public enum LoadSceneMode { Single = 0 }

    public struct SceneHandle
    {
        private readonly ulong raw;
        internal SceneHandle(ulong raw) { this.raw = raw; }
        public ulong GetRawData() => raw;
    }

    public struct Scene
    {
        private readonly SceneData data;

        internal Scene(SceneData data) { this.data = data; }

        public string name => data?.name;
        public SceneHandle handle => new SceneHandle(data == null ? 0UL : (ulong)data.handle);
        public bool IsValid() => data != null && data.loaded;
    }

    public static class SceneManager
    {
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => new Scene(Engine.ActiveScene);

        // Takes effect at the start of the next frame.
        public static void LoadScene(string sceneName) => Engine.pendingSceneLoad = sceneName;

        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
        internal static void RaiseSceneUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);

        internal static void ResetStatics()
        {
            sceneLoaded = null;
            sceneUnloaded = null;
        }
    }
}
