using Alteren.Game.Client;
using Garrovan.Game.Client.Networking;
using UnityEngine;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    /// <summary>
    /// One network runtime per process, its port bundle, and the persistent object whose Update
    /// pumps the runtime every frame.
    /// </summary>
    public static class ClientRuntimeComposition
    {
        private static GameObject driver;

        public static AlterenClientRuntime Runtime { get; private set; }

        public static ClientRuntimePortBundle Ports { get; private set; }

        /// <summary>
        /// Idempotent: creates the runtime and ports once, and the driver while it is missing.
        /// </summary>
        public static void EnsureInstalled()
        {
            if (Runtime == null)
            {
                Runtime = new AlterenClientRuntime();
                Ports = ClientRuntimePortFactory.Create(Runtime);
            }

            if (driver == null)
            {
                driver = new GameObject("AlterenClientRuntimeDriver");
                Object.DontDestroyOnLoad(driver);
                driver.AddComponent<ClientRuntimeDriver>();
            }
        }

        public static void ResetForTests()
        {
            if (driver != null) Object.Destroy(driver);
            driver = null;
            Runtime?.Dispose();
            Runtime = null;
            Ports = null;
        }
    }
}
