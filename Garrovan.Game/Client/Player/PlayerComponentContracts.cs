using UnityEngine;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Finds a component by one of the player contracts (an interface) on a transform or its parents.
    /// </summary>
    public static class PlayerComponentContracts
    {
        public static T FindOnSelfOrParent<T>(Transform transform) where T : class
            => transform != null ? transform.GetComponentInParent<T>(true) : null;

        /// <summary>
        /// Like FindOnSelfOrParent, but skips components that are disabled or on inactive objects.
        /// </summary>
        public static T FindEnabledOnSelfOrParent<T>(Transform transform) where T : class
        {
            for (var current = transform; current != null; current = current.parent)
            {
                foreach (var found in current.GetComponents<T>())
                {
                    if (found is Behaviour behaviour && !behaviour.isActiveAndEnabled) continue;
                    return found;
                }
            }
            return null;
        }
    }
}
