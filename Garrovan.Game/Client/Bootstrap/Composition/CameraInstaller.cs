/*
 * Resolves or creates the main and follow cameras for a world composition context, leaves the main
 * camera's AudioListener as the only enabled one, finds the player's camera anchor, and points
 * Cinemachine components at it. Install runs these steps in a fixed order and stops at the first
 * missing camera or anchor, writing a message to error. A failed Cinemachine assignment only logs
 * a warning. The Cinemachine step uses reflection, so no Cinemachine type is referenced at compile
 * time. Its helpers try a Follow property, then a backing field, then tracking-target members, and
 * each reports success as a boolean instead of throwing.
 */
using Garrovan.Game.Client.Player;
using Garrovan.Game.Client.Player.Camera;
using System;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    public sealed class CameraInstaller
    {
        /// <summary>
        /// Cameras are stored on the context as they are resolved, so a failure partway leaves the
        /// earlier camera set on the context. Listener normalization runs before the anchor lookup,
        /// so it takes effect even when the player has no anchor. The view controller is added to
        /// the player if missing, and it is configured with input enabled only on non-mobile
        /// platforms.
        /// </summary>
        public bool Install(WorldCompositionContext context, out string error)
        {
            context.MainCamera = ResolveMainCamera(context.Config.MainCameraPrefab);
            if (context.MainCamera == null) { error = "Failed to create main camera."; return false; }

            context.FollowCamera = ResolveFollowCamera(context.Config.FollowCameraPrefab);
            if (context.FollowCamera == null) { error = "Failed to create follow camera."; return false; }

            NormalizeAudioListeners(context.MainCamera);
            var target = FindCameraTarget(context.Player);
            if (target == null) { error = "Local player has no PlayerCameraRoot."; return false; }
            if (!TryAssignCinemachineTarget(context.FollowCamera, target))
                UnityEngine.Debug.LogWarning("Cinemachine tracking target was not assigned automatically.");
            ThirdPersonCameraRuntimeSettings.ApplyToWorld();
            var view = context.Player.GetComponent<PlayerCameraViewController>();
            if (view == null) view = context.Player.gameObject.AddComponent<PlayerCameraViewController>();
            view.Configure(context.FollowCamera, !UnityEngine.Application.isMobilePlatform);
            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Lookup order: the camera tagged MainCamera, then any camera in the scene, then a new
        /// instance of the prefab. A camera found the second way is retagged MainCamera, and any
        /// tagging exception is ignored. Returns null only when the scene has no camera and the
        /// prefab is null.
        /// </summary>
        private static GameObject ResolveMainCamera(GameObject prefab)
        {
            var existing = UnityEngine.Camera.main;
            if (existing != null) return existing.gameObject;
            var anyCamera = Object.FindAnyObjectByType<UnityEngine.Camera>();
            if (anyCamera != null) { try { anyCamera.gameObject.tag = "MainCamera"; } catch { } return anyCamera.gameObject; }
            if (prefab == null) return null;
            var camera = Object.Instantiate(prefab); camera.name = "MainCamera"; return camera;
        }
        /// <summary>
        /// Reuses any scene object named exactly PlayerFollowCamera. A new instance gets that name,
        /// so a later call finds it instead of creating a second one.
        /// </summary>
        private static GameObject ResolveFollowCamera(GameObject prefab)
        {
            var existing = GameObject.Find("PlayerFollowCamera");
            if (existing != null) return existing;
            if (prefab == null) return null;
            var follow = Object.Instantiate(prefab); follow.name = "PlayerFollowCamera"; return follow;
        }
        /// <summary>
        /// Adds a listener to the preferred camera if it has none. Then every listener, inactive
        /// ones included, is enabled only if it is that one, which leaves exactly one enabled
        /// listener.
        /// </summary>
        private static void NormalizeAudioListeners(GameObject preferredCamera)
        {
            var desired = preferredCamera.GetComponent<UnityEngine.AudioListener>();
            if (desired == null) desired = preferredCamera.AddComponent<UnityEngine.AudioListener>();
            var listeners = Object.FindObjectsByType<UnityEngine.AudioListener>(FindObjectsInactive.Include);
            for (var i = 0; i < listeners.Length; i++) if (listeners[i] != null) listeners[i].enabled = listeners[i] == desired;
        }
        /// <summary>
        /// Lookup order: the controller's CameraTarget, then a direct child named PlayerCameraRoot,
        /// then any transform under the player, inactive ones included, whose name matches
        /// ordinally. The first match wins. A null player yields null.
        /// </summary>
        private static UnityEngine.Transform FindCameraTarget(UnityEngine.Transform player)
        {
            if (player == null) return null;
            var controller = player.GetComponent<ThirdPersonCameraController>();
            if (controller != null && controller.CameraTarget != null) return controller.CameraTarget;
            var direct = player.Find("PlayerCameraRoot");
            if (direct != null) return direct;
            var all = player.GetComponentsInChildren<UnityEngine.Transform>(true);
            for (var i = 0; i < all.Length; i++) if (string.Equals(all[i].name, "PlayerCameraRoot", System.StringComparison.Ordinal)) return all[i];
            return null;
        }
        /// <summary>
        /// Scans every MonoBehaviour under the camera root, inactive ones included, whose type name
        /// contains "Cinemachine" (case-insensitive). On each match it sets Follow through both the
        /// property and the field, clears LookAt to null, and tries the tracking-target shape last.
        /// Clearing LookAt never counts toward the result. The result is true if any follow or
        /// tracking assignment succeeded on any component.
        /// </summary>
        private static bool TryAssignCinemachineTarget(GameObject cameraRoot, UnityEngine.Transform target)
        {
            var assigned = false;
            var behaviours = cameraRoot.GetComponentsInChildren<UnityEngine.MonoBehaviour>(true);
            for (var i = 0; i < behaviours.Length; i++)
            {
                var behaviour = behaviours[i]; if (behaviour == null) continue;
                var type = behaviour.GetType();
                if ((type.FullName ?? type.Name).IndexOf("Cinemachine", System.StringComparison.OrdinalIgnoreCase) < 0) continue;
                assigned |= TrySetTransformProperty(behaviour, type, "Follow", target);
                assigned |= TrySetTransformField(behaviour, type, "m_Follow", target);
                TrySetTransformProperty(behaviour, type, "LookAt", null);
                TrySetTransformField(behaviour, type, "m_LookAt", null);
                assigned |= TrySetTrackingTarget(behaviour, type, target);
            }
            return assigned;
        }
        /// <summary>
        /// Returns false, without throwing, when the property is missing, read-only, not
        /// Transform-compatible, or its setter throws.
        /// </summary>
        private static bool TrySetTransformProperty(object instance, Type type, string name, UnityEngine.Transform value)
        {
            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (property == null || !property.CanWrite || !typeof(UnityEngine.Transform).IsAssignableFrom(property.PropertyType)) return false;
            try { property.SetValue(instance, value); return true; } catch { return false; }
        }
        /// <summary>
        /// Field counterpart of TrySetTransformProperty. Any exception from SetValue becomes false.
        /// </summary>
        private static bool TrySetTransformField(object instance, Type type, string name, UnityEngine.Transform value)
        {
            var field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (field == null || !typeof(UnityEngine.Transform).IsAssignableFrom(field.FieldType)) return false;
            try { field.SetValue(instance, value); return true; } catch { return false; }
        }
        /// <summary>
        /// Tries TrackingTarget, Target and m_TrackingTarget in that order, checking the property
        /// before the field for each name. It stops at the first assignment that succeeds, and a
        /// throwing setter moves on to the next candidate.
        /// </summary>
        private static bool TrySetTrackingTarget(object instance, Type type, UnityEngine.Transform target)
        {
            var memberNames = new[] { "TrackingTarget", "Target", "m_TrackingTarget" };
            for (var i = 0; i < memberNames.Length; i++)
            {
                var property = type.GetProperty(memberNames[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (property != null && property.CanWrite && TryCreateTargetValue(property.PropertyType, target, out var propertyValue))
                {
                    try { property.SetValue(instance, propertyValue); return true; } catch { }
                }
                var field = type.GetField(memberNames[i], BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null && TryCreateTargetValue(field.FieldType, target, out var fieldValue))
                {
                    try { field.SetValue(instance, fieldValue); return true; } catch { }
                }
            }
            return false;
        }
        /// <summary>
        /// A Transform-compatible type takes the target directly. A value type is
        /// default-constructed and its TrackingTarget or Target field, or failing that the
        /// property, is set. Because the struct is boxed in created, the reflection write lands in
        /// that boxed copy, which is then returned. Reference types that are not Transforms are
        /// rejected.
        /// </summary>
        private static bool TryCreateTargetValue(Type targetType, UnityEngine.Transform target, out object value)
        {
            value = null; if (typeof(UnityEngine.Transform).IsAssignableFrom(targetType)) { value = target; return true; }
            if (!targetType.IsValueType) return false;
            try
            {
                var created = Activator.CreateInstance(targetType);
                var field = targetType.GetField("TrackingTarget", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ?? targetType.GetField("Target", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null && typeof(UnityEngine.Transform).IsAssignableFrom(field.FieldType)) { field.SetValue(created, target); value = created; return true; }
                var property = targetType.GetProperty("TrackingTarget", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ?? targetType.GetProperty("Target", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (property != null && property.CanWrite && typeof(UnityEngine.Transform).IsAssignableFrom(property.PropertyType)) { property.SetValue(created, target); value = created; return true; }
            }
            catch { }
            return false;
        }
    }
}
