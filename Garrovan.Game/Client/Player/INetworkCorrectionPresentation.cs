using UnityEngine;

namespace Garrovan.Game.Client.Player
{
    /// <summary>
    /// Optional visual-only render position. It must never be persisted into the simulation position.
    /// </summary>
    public interface INetworkCorrectionPresentation
    {
        /// <summary>
        /// hard marks a snap rather than a smoothed correction; implementations only offset the
        /// rendered pose.
        /// </summary>
        void ApplySimulationCorrection(Vector3 previousSimulationPosition, Vector3 correctedSimulationPosition, bool hard);
        /// <summary>
        /// Removes any remaining visual offset so render and simulation positions coincide.
        /// </summary>
        void ClearCorrection();
    }
}
