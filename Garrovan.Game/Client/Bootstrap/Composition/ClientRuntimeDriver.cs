using UnityEngine;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    /// <summary>Pumps the network runtime once per frame, early so gameplay sees fresh replies.</summary>
    [DefaultExecutionOrder(-9000)]
    internal sealed class ClientRuntimeDriver : MonoBehaviour
    {
        private void Update()
        {
            ClientRuntimeComposition.Runtime?.Pump();
        }
    }
}
