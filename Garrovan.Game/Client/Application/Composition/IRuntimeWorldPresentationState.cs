using System;
using UnityEngine;

namespace Garrovan.Game.Client.Application.Composition
{
    /// <summary>
    /// Read-only observation of local runtime terrain presence. It deliberately contains no command
    /// surface, so session transitions cannot be driven by presentation widgets.
    /// </summary>
    public interface IRuntimeWorldPresentationState
    {
        bool IsTerrainLoaded { get; }
    }

    public interface IAuthenticatedWorldLauncher
    {
        bool EnsureWorldReady(out string error);
    }

    /// <summary>
    /// Full terrain surface for the application layer: status, progress and failure events plus
    /// reload, unlike the read-only presentation view.
    /// </summary>
    public interface IRuntimeWorldApplicationPort
    {
        Transform LocalPlayer { get; }
        bool IsTerrainAvailable { get; }
        bool IsTerrainLoaded { get; }
        bool IsTerrainLoading { get; }
        event Action<string> TerrainStatusChanged;
        event Action<float> TerrainProgressChanged;
        event Action<string> TerrainDebugMessageAdded;
        event Action TerrainLoadingCompleted;
        event Action<string> TerrainLoadingFailed;
        bool EnsureWorldReady(out string error);
        void ReloadTerrain();
    }
}
