/*
 * Enables or disables, as one unit, every behaviour under this object that implements
 * ILocalPlayerOwnedBehaviour, together with the first PlayerInput found beneath it. The list is
 * built in Awake, including inactive children, and is rebuilt by Refresh or when SetEnabled finds
 * it empty.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Garrovan.Game.Client.Player.Composition
{
    [DisallowMultipleComponent]
    public sealed class LocalPlayerControlScope : MonoBehaviour
    {
        private readonly List<MonoBehaviour> ownedBehaviours = new List<MonoBehaviour>(16);

        private void Awake()
        {
            Refresh();
        }

        public void Refresh()
        {
            ownedBehaviours.Clear();
            foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour != null && behaviour != this && behaviour is ILocalPlayerOwnedBehaviour)
                    ownedBehaviours.Add(behaviour);
            }
        }

        public void SetEnabled(bool enabled)
        {
            if (ownedBehaviours.Count == 0) Refresh();
            foreach (var behaviour in ownedBehaviours)
            {
                if (behaviour != null) behaviour.enabled = enabled;
            }
            // Input is switched through ActivateInput and DeactivateInput rather than the
            // component's enabled flag.
            var playerInput = GetComponentInChildren<PlayerInput>(true);
            if (playerInput != null)
            {
                if (enabled) playerInput.ActivateInput();
                else playerInput.DeactivateInput();
            }
        }
    }
}
