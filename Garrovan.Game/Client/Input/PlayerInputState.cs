using Garrovan.Game.Client.Player;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Garrovan.Game.Client.Input
{
    /// <summary>
    /// The local player's gameplay input. On desktop it is filled from the PlayerInput actions Move,
    /// Look, Jump and Sprint as they trigger; while the touch controls are active it also takes
    /// their state each frame. The setters are public so scripted input (the movement test) can
    /// drive it the same way.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerInputState : MonoBehaviour, IPlayerInputSource, ILocalPlayerOwnedBehaviour
    {
        private Vector2 move;
        private Vector2 look;
        private bool sprint;
        private bool jump;
        private ulong jumpPressGeneration;
        private PlayerInput playerInput;

        public PlayerInputFrame ReadFrame()
        {
            return new PlayerInputFrame(move, look, sprint, jump, jumpPressGeneration);
        }

        /// <summary>
        /// Drops held input; the jump press count is kept, so a press already counted is not
        /// counted again.
        /// </summary>
        public void ClearGameplayInput()
        {
            move = Vector2.zero;
            look = Vector2.zero;
            sprint = false;
            jump = false;
        }

        public void MoveInput(Vector2 value)
        {
            move = value;
        }

        public void LookInput(Vector2 value)
        {
            look = value;
        }

        /// <summary>
        /// Each change from released to pressed counts one jump press.
        /// </summary>
        public void JumpInput(bool pressed)
        {
            if (pressed && !jump) jumpPressGeneration++;
            jump = pressed;
        }

        public void SprintInput(bool pressed)
        {
            sprint = pressed;
        }

        private void OnEnable()
        {
            SubscribePlayerInput();
        }

        private void OnDisable()
        {
            if (playerInput != null) playerInput.onActionTriggered -= OnActionTriggered;
            playerInput = null;
            ClearGameplayInput();
        }

        private void Update()
        {
            // The PlayerInput may be added after this component.
            if (playerInput == null) SubscribePlayerInput();
            if (!AndroidMobileInput.Active) return;

            // The touch controls are read here only, since their look and jump are consumed once.
            MoveInput(AndroidMobileInput.Move);
            SprintInput(AndroidMobileInput.Sprint);
            LookInput(AndroidMobileInput.ConsumeLook());
            if (AndroidMobileInput.ConsumeJump())
            {
                JumpInput(true);
                JumpInput(false);
            }
        }

        private void SubscribePlayerInput()
        {
            playerInput = GetComponent<PlayerInput>();
            if (playerInput == null) return;
            playerInput.onActionTriggered -= OnActionTriggered;
            playerInput.onActionTriggered += OnActionTriggered;
        }

        private void OnActionTriggered(InputAction.CallbackContext context)
        {
            switch (context.action.name)
            {
                case "Move": MoveInput(context.ReadValue<Vector2>()); break;
                case "Look": LookInput(context.ReadValue<Vector2>()); break;
                case "Jump": JumpInput(context.ReadValueAsButton()); break;
                case "Sprint": SprintInput(context.ReadValueAsButton()); break;
            }
        }
    }
}
