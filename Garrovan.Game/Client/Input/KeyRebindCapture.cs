/*
 * Captures a single keyboard key press for rebinding, using static state shared by one host object
 * that persists across scene loads and is created on demand. Begin stores the completion and
 * cancel callbacks, and Update then watches the keyboard each frame while a capture is active.
 * Escape cancels the capture; any other pressed key completes it.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Garrovan.Game.Client.Input
{
    [DefaultExecutionOrder(32000)]
    public sealed class KeyRebindCapture : MonoBehaviour
    {
        private static KeyRebindCapture instance;
        private static Action<Key> completed;
        private static Action cancelled;
        private static int ignoreFrames;

        public static bool IsCapturing => completed != null;

        public static void Begin(Action<Key> onCompleted, Action onCancelled = null)
        {
            EnsureInstance();
            // Calling Begin during an active capture replaces both callbacks without invoking the
            // earlier cancel callback.
            completed = onCompleted;
            cancelled = onCancelled;
            // Skipping one Update keeps a key pressed in the same frame as Begin from being
            // captured immediately.
            ignoreFrames = 1;
        }

        public static void Cancel()
        {
            // Both callbacks are cleared before invoking, so the callback can call Begin again
            // without its new capture being wiped.
            Action cancelledAction = cancelled;
            completed = null;
            cancelled = null;
            cancelledAction?.Invoke();
        }

        private static void EnsureInstance()
        {
            if (instance != null)
            {
                return;
            }

            GameObject hostObject = new GameObject(nameof(KeyRebindCapture));
            DontDestroyOnLoad(hostObject);
            instance = hostObject.AddComponent<KeyRebindCapture>();
        }

        private void Update()
        {
            if (completed == null)
            {
                return;
            }

            if (ignoreFrames > 0)
            {
                ignoreFrames--;
                return;
            }

            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            // Only the first pressed key in allKeys order is used.
            foreach (KeyControl key in keyboard.allKeys)
            {
                if (!key.wasPressedThisFrame)
                {
                    continue;
                }

                if (key.keyCode == Key.Escape)
                {
                    Cancel();
                    return;
                }

                Action<Key> completedAction = completed;
                completed = null;
                cancelled = null;
                completedAction?.Invoke(key.keyCode);
                return;
            }
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
