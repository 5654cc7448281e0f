using UnityEngine;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// The local player's capsule motor on its CharacterController. It predicts the server's
    /// movement from the same input the bridge sends (stick in the movement-yaw frame, walk or
    /// sprint speed, jump, gravity) and takes the server's corrections. The yaws come from the
    /// camera controller.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class LocalPlayerMotor : MonoBehaviour, IPlayerLocomotion, ILocalPlayerOwnedBehaviour
    {
        [SerializeField, Min(0f)] private float walkSpeed = 2.7f;
        [SerializeField, Min(0f)] private float sprintSpeed = 5.4f;
        [SerializeField, Min(0f)] private float jumpHeight = 1.274f;
        [SerializeField] private float gravity = -9.81f;

        private CharacterController controller;
        private IPlayerInputSource input;
        private ThirdPersonCameraController orientation;
        private float speedMultiplier = 1f;
        private Vector3 planarVelocity;
        private float verticalVelocity;
        private bool grounded = true;
        private bool sprinting;
        private ulong lastJumpPressGeneration;

        public PlayerLocomotionState State =>
            grounded ? PlayerLocomotionState.Grounded : PlayerLocomotionState.Airborne;
        public float LookYawDegrees => Resolve() ? orientation.LookYawDegrees : transform.eulerAngles.y;
        public float MovementYawDegrees => Resolve() ? orientation.MovementYawDegrees : transform.eulerAngles.y;

        public void SetLookYaw(float yawDegrees)
        {
            if (Resolve()) orientation.SetLookYaw(yawDegrees);
        }

        public void SetSpeedMultiplier(float multiplier)
        {
            speedMultiplier = Mathf.Max(0f, multiplier);
        }

        private void Update()
        {
            Resolve();
            // A disabled controller means the body is held (spawn gate, hard pose write).
            if (controller == null || !controller.enabled) return;

            PlayerInputFrame frame = input != null ? input.ReadFrame() : default;
            Vector2 move = Vector2.ClampMagnitude(frame.Move, 1f);
            sprinting = frame.Sprint && move.sqrMagnitude > 0f;
            float speed = (frame.Sprint ? sprintSpeed : walkSpeed) * speedMultiplier;
            Quaternion movementYaw = Quaternion.Euler(0f, MovementYawDegrees, 0f);
            planarVelocity = movementYaw * new Vector3(move.x, 0f, move.y) * speed;

            // A press counts once; one made in the air is dropped.
            bool jumpPressed = frame.JumpPressGeneration != lastJumpPressGeneration;
            lastJumpPressGeneration = frame.JumpPressGeneration;
            // A small downward speed on the ground keeps the controller's grounded check true.
            if (grounded && verticalVelocity < 0f) verticalVelocity = -2f;
            if (grounded && jumpPressed) verticalVelocity = Mathf.Sqrt(jumpHeight * -2f * gravity);
            verticalVelocity += gravity * Time.deltaTime;

            controller.Move((planarVelocity + Vector3.up * verticalVelocity) * Time.deltaTime);
            grounded = controller.isGrounded;
        }

        public void ApplyReconciledSimulationPosition(Vector3 correctedPosition, bool hard)
        {
            // The controller keeps its own position while enabled, so it is off during the write.
            Resolve();
            bool controllerWasEnabled = controller != null && controller.enabled;
            if (controllerWasEnabled) controller.enabled = false;
            transform.position = correctedPosition;
            if (controllerWasEnabled) controller.enabled = true;
        }

        public void ApplyAuthoritativeVerticalState(
            float authoritativeVerticalVelocity,
            bool authoritativeGrounded,
            bool jumpLatched)
        {
            verticalVelocity = authoritativeVerticalVelocity;
            grounded = authoritativeGrounded;
        }

        public void ResetMotionState()
        {
            planarVelocity = Vector3.zero;
            verticalVelocity = 0f;
            // A press made before the reset must not jump after it.
            Resolve();
            if (input != null) lastJumpPressGeneration = input.ReadFrame().JumpPressGeneration;
        }

        public PlayerMotionSnapshot ReadMotionSnapshot()
        {
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f, LookYawDegrees, 0f)) * planarVelocity;
            float horizontalSpeed = planarVelocity.magnitude;
            float referenceSpeed = Mathf.Max(sprintSpeed, 0.1f);
            return new PlayerMotionSnapshot(
                planarVelocity + Vector3.up * verticalVelocity,
                Vector2.ClampMagnitude(new Vector2(local.x, local.z) / referenceSpeed, 1f),
                horizontalSpeed,
                Mathf.Clamp01(horizontalSpeed / referenceSpeed),
                verticalVelocity,
                grounded && horizontalSpeed > 0f,
                sprinting,
                State);
        }

        private bool Resolve()
        {
            if (controller == null) controller = GetComponent<CharacterController>();
            if (input == null) input = GetComponent<IPlayerInputSource>();
            if (orientation == null) orientation = GetComponent<ThirdPersonCameraController>();
            return orientation != null;
        }
    }
}
