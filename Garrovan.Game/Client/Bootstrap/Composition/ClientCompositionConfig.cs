/*
 * Resources-loaded asset that supplies world composition with runtime settings, local and remote
 * player prefabs, camera prefabs and a spawn position. Validate checks every object reference
 * before the installers use them.
 */
using UnityEngine;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    /// <summary>
    /// Serializable dependency boundary for the client world composition.
    /// </summary>
    [CreateAssetMenu(menuName = "Garrovan Game/Client Composition Config", fileName = "ClientCompositionConfig")]
    public sealed class ClientCompositionConfig : ScriptableObject
    {
        /// <summary>
        /// Path relative to a Resources folder, without the file extension.
        /// </summary>
        public const string ResourcePath = "ClientCompositionConfig";

        [Header("Runtime")]
        [SerializeField] private ClientRuntimeSettings runtimeSettings;

        [Header("Local Player")]
        [SerializeField] private GameObject localPlayerPrefab;
        [SerializeField] private GameObject remotePlayerPrefab;
        /// <summary>
        /// Default spawn point 20 units above the origin; Validate does not check it.
        /// </summary>
        [SerializeField] private Vector3 initialPlayerPosition = new(0f, 20f, 0f);

        [Header("Camera")]
        [SerializeField] private GameObject mainCameraPrefab;
        [SerializeField] private GameObject followCameraPrefab;
        public ClientRuntimeSettings RuntimeSettings => runtimeSettings;
        public GameObject LocalPlayerPrefab => localPlayerPrefab;
        public GameObject RemotePlayerPrefab => remotePlayerPrefab;
        public Vector3 InitialPlayerPosition => initialPlayerPosition;
        public GameObject MainCameraPrefab => mainCameraPrefab;
        public GameObject FollowCameraPrefab => followCameraPrefab;

        /// <summary>
        /// Returns null when no asset of this type exists at ResourcePath;
        /// EnsureForAuthenticatedWorld checks for that case.
        /// </summary>
        public static ClientCompositionConfig Load()
        {
            return Resources.Load<ClientCompositionConfig>(ResourcePath);
        }

        /// <summary>
        /// Checks the fields in declaration order and reports only the first unassigned one. On
        /// success error is the empty string, not null.
        /// </summary>
        public bool Validate(out string error)
        {
            if (runtimeSettings == null) { error = "ClientCompositionConfig.RuntimeSettings is not assigned."; return false; }
            if (localPlayerPrefab == null) { error = "ClientCompositionConfig.LocalPlayerPrefab is not assigned."; return false; }
            if (remotePlayerPrefab == null) { error = "ClientCompositionConfig.RemotePlayerPrefab is not assigned."; return false; }
            if (mainCameraPrefab == null) { error = "ClientCompositionConfig.MainCameraPrefab is not assigned."; return false; }
            if (followCameraPrefab == null) { error = "ClientCompositionConfig.FollowCameraPrefab is not assigned."; return false; }
            error = string.Empty;
            return true;
        }
    }
}
