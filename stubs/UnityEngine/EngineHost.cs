// Part of the engine stand-in: the API through which the host program (or a test) drives the engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>
        /// Every run opens one scene under this fixed name, while in Unity the name comes from the
        /// scene asset that is loaded.
        /// </summary>
        internal const string SceneName = "GameScene";
        private static float fixedAccumulator;

        public static bool QuitRequested { get; private set; }

        // Raised each frame before the OnGUI calls.
        public static event Action BeforeOnGUI;

        // Raised each frame before Update, with the frame's unscaled delta time.
        public static event Action<float> BeforeUpdate;

        // Runs the [RuntimeInitializeOnLoadMethod] hooks in engine order around opening the scene "GameScene".
        public static void Start(Assembly gameAssembly, string persistentDataPath, bool isMobilePlatform)
        {
            Application.persistentDataPath = persistentDataPath;
            Directory.CreateDirectory(persistentDataPath);
            Application.isMobilePlatform = isMobilePlatform;

            var hooks = gameAssembly.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(h => h.attribute != null)
                .ToList();

            var scene = new SceneData(SceneName);
            Engine.ActiveScene = scene;
            // Only these four phases run. Unity also runs BeforeSplashScreen hooks between
            // AfterAssembliesLoaded and BeforeSceneLoad, and a hook whose load type is not listed
            // here is never invoked.
            RunHooks(hooks, RuntimeInitializeLoadType.SubsystemRegistration);
            RunHooks(hooks, RuntimeInitializeLoadType.AfterAssembliesLoaded);
            RunHooks(hooks, RuntimeInitializeLoadType.BeforeSceneLoad);
            scene.loaded = true;
            SceneManager.RaiseSceneLoaded(new Scene(scene), LoadSceneMode.Single);
            RunHooks(hooks, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        private static void RunHooks(List<(MethodInfo method, RuntimeInitializeOnLoadMethodAttribute attribute)> hooks, RuntimeInitializeLoadType phase)
        {
            foreach (var (method, _) in hooks.Where(h => h.attribute.loadType == phase))
            {
                Debug.Log("[Engine] hook " + method.DeclaringType.Name + "." + method.Name + " (" + phase + ")");
                try
                {
                    method.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException ?? e);
                }
            }
        }

        // One frame of the player loop.
        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            var scaled = Math.Min(deltaTime, Time.maximumDeltaTime) * Time.timeScale;
            Time.deltaTime = scaled;
            Time.time += scaled;

            Engine.LoadPendingScene();
            BeforeUpdate?.Invoke(deltaTime);
            Engine.RunStart();

            fixedAccumulator += scaled;
            while (Time.timeScale > 0f && fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                Engine.RunMessage(m => m.FixedUpdate);
                Engine.Coroutines.ResumeFixed();
            }
            Time.deltaTime = scaled;

            Engine.RunMessage(m => m.Update);
            Engine.Coroutines.ResumeFrame();
            Engine.RunMessage(m => m.LateUpdate);
            BeforeOnGUI?.Invoke();
            Engine.RunOnGUI();
            Engine.ProcessPendingDestroys();
        }

        internal static void RequestQuit() => QuitRequested = true;

        // Destroys every object and clears the stand-in's state, so that Start can run again in this process.
        public static void Reset()
        {
            Engine.Reset();
            SceneManager.ResetStatics();
            Application.ResetStatics();
            Time.ResetStatics();
            Screen.ResetStatics();
            QualitySettings.ResetStatics();
            PlayerPrefs.ResetStatics();
            Resources.ResetStatics();
            AssetBundle.ResetStatics();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            AudioListener.volume = 1f;
            Time.timeScale = 1f;
            fixedAccumulator = 0f;
            QuitRequested = false;
        }
    }
}
