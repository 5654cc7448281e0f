/*
 * Pushes the stored game settings onto camera objects already in the scene, choosing the mobile or
 * desktop camera block by platform and falling back to that block's defaults when it is null.
 * ApplyToWorld feeds pitch limits, orbit half-life and body rotation to the
 * ThirdPersonCameraController, then writes distance, offsets, damping and field of view into every
 * behaviour whose type name contains "Cinemachine" under the PlayerFollowCamera object, and
 * finally lets PlayerCameraViewController reapply its mode. ApplyViewMode writes either a
 * collapsed first-person rig or the platform third-person values. Members are found by name
 * through reflection, so a missing member, or one of another type, is skipped without error.
 */
using System;
using System.Reflection;
using Garrovan.Game.Client.Application.Settings;
using UnityEngine;

namespace Garrovan.Game.Client.Player.Camera
{
    /// <summary>
    /// Applies stored settings to the existing world-space camera without adding scene graphs.
    /// </summary>
    public static class ThirdPersonCameraRuntimeSettings
    {
        /// <summary>
        /// Returns at once when no settings are loaded. The controller step and the rig step are
        /// independent: with no controller the rig is still updated, but with no PlayerFollowCamera
        /// object the method returns before the view controller is asked to reapply.
        /// </summary>
        public static void ApplyToWorld()
        {
            GameSettingsData settings = GameSettingsStore.Current;
            if (settings == null) return;

            // Only the one controller this search returns is updated; if none is found, the method
            // skips straight to the rig.
            ThirdPersonCameraController controller = UnityEngine.Object.FindAnyObjectByType<ThirdPersonCameraController>();
            if (controller != null)
            {
                if (UnityEngine.Application.isMobilePlatform)
                {
                    // The ?? keeps a missing camera block from stopping the update; the defaults
                    // stand in for every value.
                    MobileCameraSettings mobile = settings.Controls.Mobile.Camera ?? MobileCameraSettings.CreateDefaults();
                    controller.ApplyPresentationProfile(
                        mobile.PitchMin,
                        mobile.PitchMax,
                        mobile.OrbitHalfLife);
                    ApplyBodyFacing(controller, mobile.BodyRotationSharpness);
                }
                else
                {
                    DesktopCameraSettings desktop = settings.Controls.Desktop.Camera ?? DesktopCameraSettings.CreateDefaults();
                    controller.ApplyPresentationProfile(
                        desktop.PitchMin,
                        desktop.PitchMax,
                        desktop.OrbitHalfLife);
                    ApplyBodyFacing(controller, desktop.BodyRotationSharpness);
                }
            }

            // GameObject.Find matches by name and only finds active objects, so an inactive rig
            // leaves the camera untouched.
            GameObject cameraRoot = GameObject.Find("PlayerFollowCamera");
            if (cameraRoot == null) return;

            // Clamped to 50..110 degrees: a stored 130 becomes 110, and a stored 40 becomes 50.
            float fieldOfView = Mathf.Clamp(settings.Graphics.FieldOfView, 50f, 110f);
            if (UnityEngine.Application.isMobilePlatform)
            {
                MobileCameraSettings mobile = settings.Controls.Mobile.Camera ?? MobileCameraSettings.CreateDefaults();
                // preserveShoulderY: true keeps the rig's current ShoulderOffset.y, so a settings
                // refresh changes only its X and never resets the height chosen by the active view
                // mode.
                ApplyCinemachine(
                    cameraRoot,
                    fieldOfView,
                    mobile.Distance,
                    mobile.ShoulderOffsetX,
                    mobile.VerticalArmLength,
                    mobile.CameraSide,
                    mobile.CollisionRadius,
                    new Vector3(
                        mobile.PositionDampingX,
                        mobile.PositionDampingY,
                        mobile.PositionDampingZ),
                    preserveShoulderY: true);
            }
            else
            {
                DesktopCameraSettings desktop = settings.Controls.Desktop.Camera ?? DesktopCameraSettings.CreateDefaults();
                ApplyCinemachine(
                    cameraRoot,
                    fieldOfView,
                    desktop.Distance,
                    desktop.ShoulderOffsetX,
                    desktop.VerticalArmLength,
                    desktop.CameraSide,
                    desktop.CollisionRadius,
                    new Vector3(
                        desktop.PositionDampingX,
                        desktop.PositionDampingY,
                        desktop.PositionDampingZ),
                    preserveShoulderY: true);
            }

            // Looked up last so that its mode presentation lands on top of the third-person
            // distances and offsets written above; without one, those values stay as written.
            PlayerCameraViewController viewController =
                UnityEngine.Object.FindAnyObjectByType<PlayerCameraViewController>();
            viewController?.ReapplyModePresentation();
        }

        /// <summary>
        /// Needs a root and loaded settings, else does nothing. Any mode other than FirstPerson
        /// gets the platform third-person values.
        /// </summary>
        internal static void ApplyViewMode(GameObject cameraRoot, PlayerCameraViewMode mode)
        {
            if (cameraRoot == null) return;
            GameSettingsData settings = GameSettingsStore.Current;
            if (settings == null) return;

            float fieldOfView = Mathf.Clamp(settings.Graphics.FieldOfView, 50f, 110f);
            if (mode == PlayerCameraViewMode.FirstPerson)
            {
                // First person collapses the arm and the shoulder offsets onto the follow target.
                ApplyCinemachine(
                    cameraRoot,
                    fieldOfView,
                    distance: 0f,
                    shoulderOffsetX: 0f,
                    verticalArmLength: 0f,
                    cameraSide: 0.5f,
                    collisionRadius: 0.03f,
                    damping: Vector3.zero,
                    shoulderOffsetY: 0f,
                    preserveShoulderY: false);
                return;
            }

            // Third person writes the shoulder height again, because first person set it to 0.
            if (UnityEngine.Application.isMobilePlatform)
            {
                MobileCameraSettings mobile = settings.Controls.Mobile.Camera ?? MobileCameraSettings.CreateDefaults();
                // With preserveShoulderY false the Y comes from the parameter default, so
                // ShoulderOffset becomes (ShoulderOffsetX, 0.25, 0) regardless of platform.
                ApplyCinemachine(
                    cameraRoot,
                    fieldOfView,
                    mobile.Distance,
                    mobile.ShoulderOffsetX,
                    mobile.VerticalArmLength,
                    mobile.CameraSide,
                    mobile.CollisionRadius,
                    new Vector3(
                        mobile.PositionDampingX,
                        mobile.PositionDampingY,
                        mobile.PositionDampingZ),
                    preserveShoulderY: false);
            }
            else
            {
                DesktopCameraSettings desktop = settings.Controls.Desktop.Camera ?? DesktopCameraSettings.CreateDefaults();
                ApplyCinemachine(
                    cameraRoot,
                    fieldOfView,
                    desktop.Distance,
                    desktop.ShoulderOffsetX,
                    desktop.VerticalArmLength,
                    desktop.CameraSide,
                    desktop.CollisionRadius,
                    new Vector3(
                        desktop.PositionDampingX,
                        desktop.PositionDampingY,
                        desktop.PositionDampingZ),
                    preserveShoulderY: false);
            }
        }

        /// <summary>
        /// Looks for LocalPlayerBodyFacing on the controller's own GameObject only; an absent,
        /// inactive or disabled component keeps its previous sharpness until the next apply.
        /// </summary>
        private static void ApplyBodyFacing(
            ThirdPersonCameraController controller,
            float bodyRotationSharpness)
        {
            if (controller == null) return;
            LocalPlayerBodyFacing bodyFacing = controller.GetComponent<LocalPlayerBodyFacing>();
            if (bodyFacing != null && bodyFacing.isActiveAndEnabled)
            {
                bodyFacing.ApplyPresentationProfile(bodyRotationSharpness);
            }
        }

        /// <summary>
        /// Scans the root and all descendants, inactive ones included, and sends every value to
        /// each behaviour whose type name contains "Cinemachine", ignoring case. A match lacking a
        /// given member simply skips that member, so several components can each take part of the
        /// profile.
        /// </summary>
        private static void ApplyCinemachine(
            GameObject root,
            float fieldOfView,
            float distance,
            float shoulderOffsetX,
            float verticalArmLength,
            float cameraSide,
            float collisionRadius,
            Vector3 damping,
            float shoulderOffsetY = 0.25f,
            bool preserveShoulderY = true)
        {
            MonoBehaviour[] behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                // Destroyed components compare equal to null in Unity and are skipped.
                if (behaviour == null) continue;
                Type type = behaviour.GetType();
                // FullName can be null, so the short name is the fallback for the filter.
                string typeName = type.FullName ?? type.Name;
                if (typeName.IndexOf("Cinemachine", StringComparison.OrdinalIgnoreCase) < 0) continue;

                SetFloatMember(behaviour, type, "CameraDistance", distance);
                SetFloatMember(behaviour, type, "VerticalArmLength", verticalArmLength);
                SetFloatMember(behaviour, type, "CameraSide", cameraSide);
                SetFloatMember(behaviour, type, "CameraRadius", collisionRadius);
                // Damping is always replaced on all three axes.
                SetVector3Member(behaviour, type, "Damping", damping, preserveY: false);
                SetVector3Member(
                    behaviour,
                    type,
                    "ShoulderOffset",
                    new Vector3(shoulderOffsetX, shoulderOffsetY, 0f),
                    preserveShoulderY);
                // Field of view goes into the lens object rather than onto the behaviour itself.
                TrySetLensFieldOfView(behaviour, type, fieldOfView);
            }
        }

        /// <summary>
        /// Tries a writable float property first and only then a float field; a member of another
        /// type such as double, or none at all, leaves the instance unchanged and nothing is
        /// reported.
        /// </summary>
        private static void SetFloatMember(object instance, Type type, string name, float value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo property = type.GetProperty(name, flags);
            if (property != null && property.CanWrite && property.PropertyType == typeof(float))
            {
                property.SetValue(instance, value);
                return;
            }
            FieldInfo field = type.GetField(name, flags);
            if (field != null && field.FieldType == typeof(float)) field.SetValue(instance, value);
        }

        /// <summary>
        /// The member must be readable as well as writable because preserveY reads the current Y
        /// first. Example: current (0.3, 0.6, 0), value (0.5, 0.25, 0), preserveY true writes (0.5,
        /// 0.6, 0).
        /// </summary>
        private static void SetVector3Member(
            object instance,
            Type type,
            string name,
            Vector3 value,
            bool preserveY)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo property = type.GetProperty(name, flags);
            if (property != null && property.CanRead && property.CanWrite && property.PropertyType == typeof(Vector3))
            {
                Vector3 current = (Vector3)property.GetValue(instance);
                if (preserveY) value.y = current.y;
                property.SetValue(instance, value);
                return;
            }
            FieldInfo field = type.GetField(name, flags);
            if (field != null && field.FieldType == typeof(Vector3))
            {
                Vector3 current = (Vector3)field.GetValue(instance);
                if (preserveY) value.y = current.y;
                field.SetValue(instance, value);
            }
        }

        private static void TrySetLensFieldOfView(object instance, Type type, float fieldOfView)
        {
            // Cinemachine 3 exposes the public field as `Lens`; some nested APIs keep `m_Lens`.
            if (TrySetNestedFieldOfView(instance, type, "Lens", fieldOfView)) return;
            // m_Lens is only tried when Lens was absent, null or had no float FieldOfView.
            TrySetNestedFieldOfView(instance, type, "m_Lens", fieldOfView);
        }

        /// <summary>
        /// Reads the lens, sets its FieldOfView, then writes the lens back; if the lens is a value
        /// type, GetValue returns a boxed copy, and only writing that box back makes the change
        /// reach the component. Returns true once FieldOfView was set.
        /// </summary>
        private static bool TrySetNestedFieldOfView(
            object instance,
            Type type,
            string memberName,
            float fieldOfView)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo property = type.GetProperty(memberName, flags);
            if (property != null && property.CanRead)
            {
                object lens = property.GetValue(instance);
                if (lens != null && SetNestedFloat(lens, lens.GetType(), "FieldOfView", fieldOfView))
                {
                    // A read-only property still counts as success, so the field of the same name
                    // is not tried.
                    if (property.CanWrite) property.SetValue(instance, lens);
                    return true;
                }
            }

            FieldInfo field = type.GetField(memberName, flags);
            if (field != null)
            {
                object lens = field.GetValue(instance);
                if (lens != null && SetNestedFloat(lens, lens.GetType(), "FieldOfView", fieldOfView))
                {
                    field.SetValue(instance, lens);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Same property-then-field order as SetFloatMember, but returns whether a float was
        /// written so callers can fall back to another member.
        /// </summary>
        private static bool SetNestedFloat(object instance, Type type, string name, float value)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            PropertyInfo property = type.GetProperty(name, flags);
            if (property != null && property.CanWrite && property.PropertyType == typeof(float))
            {
                property.SetValue(instance, value);
                return true;
            }
            FieldInfo field = type.GetField(name, flags);
            if (field != null && field.FieldType == typeof(float))
            {
                field.SetValue(instance, value);
                return true;
            }
            return false;
        }
    }
}
