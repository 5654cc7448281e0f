/*
 * Pushes the stored gameplay keyboard bindings onto PlayerInput components once after the first
 * scene loads, and again after every later scene load.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Garrovan.Game.Client.Input
{
    public static class GameKeyBindingBootstrap
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Initialize()
        {
            Apply();
            // Removing the handler before adding it leaves only one handler attached, even if
            // Initialize runs more than once.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) => Apply();

        private static void Apply()
        {
            GameplayBindingCoordinator.ApplyAllToAllPlayerInputs();
        }
    }
}
