/*
 * Turns look input into a camera orbit and reports the smoothed yaw as the player's look and
 * movement heading. Each LateUpdate adds scaled, optionally inverted input to targetYaw and
 * targetPitch. It then moves the shown yaw and pitch toward those targets with a half-life blend
 * and rotates the camera target. SetLookYaw skips the blend for yaw. Sensitivity and inversion are
 * read from the current game settings every frame, so a change takes effect at once.
 */
using Garrovan.Game.Client.Application.Settings;
using UnityEngine;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Orbits the camera target (the child "PlayerCameraRoot") from the look input and owns the
    /// player's look yaw; the follow camera tracks the target.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ThirdPersonCameraController : MonoBehaviour, IPlayerOrientationSource, ILocalPlayerOwnedBehaviour
    {
        [SerializeField] private Transform cameraTarget;
        /// <summary>
        /// Degrees per unit of look input before sensitivity: at 0.1 with sensitivity 2, ten units
        /// turn 2 degrees.
        /// </summary>
        [SerializeField, Min(0f)] private float degreesPerLookUnit = 0.1f;
        [SerializeField] private float pitchMin = -60f;
        [SerializeField] private float pitchMax = 70f;
        [SerializeField, Min(0f)] private float orbitHalfLife = 0.04f;

        private IPlayerInputSource input;
        /// <summary>
        /// The target angles take the input directly; yaw and pitch are the smoothed values that
        /// are applied and reported.
        /// </summary>
        private float targetYaw;
        private float targetPitch;
        private float yaw;
        private float pitch;

        public Transform CameraTarget =>
            cameraTarget != null ? cameraTarget : cameraTarget = transform.Find("PlayerCameraRoot");

        /// <summary>
        /// Movement is sent in the frame the camera looks along, so both yaws are the camera's.
        /// </summary>
        public float LookYawDegrees => yaw;
        public float MovementYawDegrees => yaw;

        private void Awake()
        {
            // Only yaw is taken from the object's current facing; pitch starts at 0.
            yaw = targetYaw = transform.eulerAngles.y;
        }

        public void SetLookYaw(float yawDegrees)
        {
            // Setting both the smoothed and the target yaw means no blend runs back toward the old
            // heading; pitch is left as it is.
            yaw = targetYaw = Mathf.Repeat(yawDegrees, 360f);
            ApplyRotation();
        }

        public void ApplyPresentationProfile(float minimumPitch, float maximumPitch, float halfLife)
        {
            pitchMin = minimumPitch;
            pitchMax = maximumPitch;
            orbitHalfLife = Mathf.Max(0f, halfLife);
            // Only the target is clamped; the shown pitch reaches the new range through the next
            // LateUpdate's blend.
            targetPitch = Mathf.Clamp(targetPitch, pitchMin, pitchMax);
        }

        private void LateUpdate()
        {
            // With no input source the look is zero, but smoothing still runs toward the current
            // targets.
            if (input == null) input = GetComponent<IPlayerInputSource>();
            Vector2 look = input != null ? input.ReadFrame().Look : Vector2.zero;
            ReadLookSettings(out float sensitivity, out bool invertX, out bool invertY);
            float scale = degreesPerLookUnit * sensitivity;
            targetYaw = Mathf.Repeat(targetYaw + look.x * scale * (invertX ? -1f : 1f), 360f);
            // Looking up (positive y) lowers the pitch angle.
            targetPitch = Mathf.Clamp(targetPitch - look.y * scale * (invertY ? -1f : 1f), pitchMin, pitchMax);
            // A half-life of zero or less snaps; otherwise, with halfLife 0.04 and a 0.02 s frame,
            // the blend is 1 - 0.5^0.5, about 0.29 of the remaining gap per frame.
            float blend = orbitHalfLife <= 0f ? 1f : 1f - Mathf.Pow(0.5f, Time.deltaTime / orbitHalfLife);
            // LerpAngle takes the short way across the wrap, so 350 moving toward 10 passes
            // through 0, and Repeat keeps the result in [0, 360).
            yaw = Mathf.Repeat(Mathf.LerpAngle(yaw, targetYaw, blend), 360f);
            pitch = Mathf.Lerp(pitch, targetPitch, blend);
            ApplyRotation();
        }

        private void ApplyRotation()
        {
            if (CameraTarget != null) CameraTarget.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        private static void ReadLookSettings(out float sensitivity, out bool invertX, out bool invertY)
        {
            ControlsSettingsData controls = GameSettingsStore.Current?.Controls;
            // Defaults apply when no settings are loaded; the mobile branch reads only a
            // sensitivity, so inversion stays off there.
            sensitivity = 1f;
            invertX = false;
            invertY = false;
            if (UnityEngine.Application.isMobilePlatform)
            {
                if (controls?.Mobile != null) sensitivity = controls.Mobile.LookSensitivity;
            }
            else if (controls?.Desktop != null)
            {
                sensitivity = controls.Desktop.MouseSensitivity;
                invertX = controls.Desktop.InvertMouseX;
                invertY = controls.Desktop.InvertMouseY;
            }
        }
    }
}
