/*
 * Install resolves a spawn from the network adapter, then finds or instantiates the player object.
 * It adds the child transforms and components it needs, configures the input bridge, and finally
 * hands the player's transform to context.Player. Ensure and EnsureChild add only what is missing,
 * so repeating the install on a reused player changes its position, rotation, tag and bridge
 * configuration but adds nothing twice.
 */
using Garrovan.Game.Client.Input;
using Garrovan.Game.Client.Input.Ports;
using Garrovan.Game.Client.Player;
using Garrovan.Game.Client.Player.Composition;
using Garrovan.Game.Client.Player.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    /// <summary>
    /// Places the local player from the prefab at the server's spawn (the configured position until
    /// the server has sent one), gives it the components the local player runs on and connects its
    /// input bridge to the session. Control stays off until the world has loaded. A player from an
    /// earlier install is reused.
    /// </summary>
    public sealed class LocalPlayerInstaller
    {
        public bool Install(WorldCompositionContext context, out string error)
        {
            var network = new AlterenLocalPlayerNetworkAdapter(context.Runtime);
            // Preference order: the last authoritative relocation, then the replicated entity's
            // transform, then the configured position with yaw 0.
            ResolveSpawn(network, context.Config.InitialPlayerPosition, out var position, out var yawDegrees);
            var rotation = Quaternion.Euler(0f, yawDegrees, 0f);

            // Any scene object that carries LocalPlayerInputBridge counts as the existing player.
            var existing = Object.FindAnyObjectByType<LocalPlayerInputBridge>();
            GameObject player;
            if (existing != null)
            {
                player = existing.gameObject;
                player.transform.SetPositionAndRotation(position, rotation);
            }
            else
            {
                player = Object.Instantiate(context.Config.LocalPlayerPrefab);
                // On this failure context.Player is left untouched.
                if (player == null) { error = "Failed to create the local player."; return false; }
                player.name = "PlayerCapsule";
                player.transform.SetPositionAndRotation(position, rotation);
            }
            player.tag = "Player";

            // localPosition applies only when the child is created; an existing PlayerCameraRoot
            // keeps its own offset.
            EnsureChild(player.transform, "PlayerCameraRoot", new Vector3(0f, 1.375f, 0f));
            Transform presentationRoot = EnsureChild(player.transform, "PlayerPresentationRoot", Vector3.zero);
            // PlayerBodyRoot is placed under PlayerPresentationRoot, not directly under the
            // player.
            EnsureChild(presentationRoot, "PlayerBodyRoot", Vector3.zero);
            Ensure<PlayerPresentationRig>(player);
            Ensure<PlayerModelBinding>(player);
            Ensure<CharacterController>(player);
            var playerInput = Ensure<PlayerInput>(player);
            // The stored key bindings reach player inputs present at scene load; this one is new.
            GameplayBindingCoordinator.ApplyAll(playerInput);
            Ensure<PlayerInputState>(player);
            Ensure<ThirdPersonCameraController>(player);
            Ensure<LocalPlayerMotor>(player);
            Ensure<LocalPlayerBodyFacing>(player);
            Ensure<LocalPlayerCorrectionPresentation>(player);
            var bridge = Ensure<LocalPlayerInputBridge>(player);
            // Configure runs on every install, so a reused bridge is pointed at the new network
            // adapter.
            bridge.Configure(network, player.transform);

            var controlScope = Ensure<LocalPlayerControlScope>(player);
            // Refresh is called only once every component above exists, and control is then
            // switched off.
            controlScope.Refresh();
            controlScope.SetEnabled(false);
            context.Player = player.transform;
            // On success error is an empty string, not null.
            error = string.Empty;
            return true;
        }

        private static void ResolveSpawn(
            ILocalPlayerNetworkPort network,
            Vector3 fallback,
            out Vector3 position,
            out float yawDegrees)
        {
            // A relocation counts only for the active entity; one left over from another entity
            // falls through to the replicated state.
            if (network.TryGetLastAuthoritativeRelocation(out var relocation) &&
                relocation.EntityId == network.ActiveEntityId)
            {
                position = relocation.Position;
                yawDegrees = relocation.YawDegrees;
                return;
            }
            // A missing entity, a null state or a state without a transform all fall through to
            // the fallback.
            if (network.TryGetEntity(network.ActiveEntityId, out var state) && state != null && state.HasTransform)
            {
                position = state.Position;
                yawDegrees = state.YawDegrees;
                return;
            }
            position = fallback;
            yawDegrees = 0f;
        }

        private static Transform EnsureChild(Transform parent, string name, Vector3 localPosition)
        {
            var child = parent.Find(name);
            if (child != null) return child;
            child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        private static T Ensure<T>(GameObject target) where T : Component
        {
            // TryGetComponent keeps a reused player from getting a second component of the same
            // type.
            return target.TryGetComponent(out T component) ? component : target.AddComponent<T>();
        }
    }
}
