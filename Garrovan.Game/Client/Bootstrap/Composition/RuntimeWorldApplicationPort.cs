/*
 * Exposes the terrain loader held by RuntimeWorldComposition to the application layer as a port
 * with state properties and events. Each public member first calls EnsureBound, which compares the
 * composition's current loader with the cached one. When they differ, it unhooks the forwarders
 * from the old loader and hooks them onto the new one. Handlers are stored in this class's own
 * delegate fields, so subscribers stay attached when the loader is replaced. Dispose detaches from
 * the loader and drops every handler. RuntimeWorldPresentationState reads the loaded flag directly
 * from the composition on every call.
 */
using System;
using UnityEngine;
using Garrovan.Game.Client.Application.Composition;
using Garrovan.Game.Geo;

namespace Garrovan.Game.Client.Bootstrap.Composition
{
    // Keeps world presentation resources behind the Application port.
    internal sealed class RuntimeWorldApplicationPort : IRuntimeWorldApplicationPort, IRuntimeWorldPresentationState, IDisposable
    {
        /// <summary>
        /// The loader the Forward* methods are attached to, or null when none is bound. It is
        /// compared by reference with RuntimeWorldComposition.TerrainLoader to detect a swap.
        /// </summary>
        GeoTerrainLoader boundLoader;
        /// <summary>
        /// Handlers are kept here rather than on the loader, so they survive a loader change; the
        /// Forward* methods relay to them.
        /// </summary>
        Action<string> terrainStatusChanged;
        Action<float> terrainProgressChanged;
        Action<string> terrainDebugMessageAdded;
        Action terrainLoadingCompleted;
        Action<string> terrainLoadingFailed;

        public Transform LocalPlayer { get { return RuntimeWorldComposition.Player; } }

        public bool EnsureWorldReady(out string error)
        {
            // Composition runs first so that whatever loader exists afterwards gets bound in the
            // same call. The bind happens even when result is false.
            bool result = RuntimeWorldComposition.EnsureForAuthenticatedWorld(out error);
            EnsureBound();
            return result;
        }

        public bool IsTerrainAvailable
        {
            get
            {
                EnsureBound();
                return boundLoader != null;
            }
        }

        public bool IsTerrainLoaded
        {
            get
            {
                EnsureBound();
                return boundLoader != null && boundLoader.IsLoaded;
            }
        }

        public bool IsTerrainLoading
        {
            get
            {
                EnsureBound();
                return boundLoader != null && boundLoader.IsLoading;
            }
        }

        public event Action<string> TerrainStatusChanged
        {
            // Adding a handler also runs the bind check, so events flow without any other member
            // being touched first. Remove does not unbind; the forwarders stay attached and relay
            // to an empty list.
            add { terrainStatusChanged += value; EnsureBound(); }
            remove { terrainStatusChanged -= value; }
        }

        public event Action<float> TerrainProgressChanged
        {
            add { terrainProgressChanged += value; EnsureBound(); }
            remove { terrainProgressChanged -= value; }
        }

        public event Action<string> TerrainDebugMessageAdded
        {
            add { terrainDebugMessageAdded += value; EnsureBound(); }
            remove { terrainDebugMessageAdded -= value; }
        }

        public event Action TerrainLoadingCompleted
        {
            add { terrainLoadingCompleted += value; EnsureBound(); }
            remove { terrainLoadingCompleted -= value; }
        }

        public event Action<string> TerrainLoadingFailed
        {
            add { terrainLoadingFailed += value; EnsureBound(); }
            remove { terrainLoadingFailed -= value; }
        }

        public void ReloadTerrain()
        {
            EnsureBound();
            // Does nothing when no loader is bound.
            boundLoader?.ReloadLocation();
        }

        void EnsureBound()
        {
            GeoTerrainLoader current = RuntimeWorldComposition.TerrainLoader;
            // The same reference, including both being null, means nothing changed. Skipping here
            // prevents a second subscription, which would relay every event twice.
            if (current == boundLoader)
                return;

            // Detach from the previous loader first so it stops feeding events once it has been
            // replaced.
            Unbind();
            boundLoader = current;
            if (boundLoader == null)
                return;

            boundLoader.StatusChanged += ForwardStatus;
            boundLoader.ProgressChanged += ForwardProgress;
            boundLoader.DebugMessageAdded += ForwardDebug;
            boundLoader.LoadingCompleted += ForwardCompleted;
            boundLoader.LoadingFailed += ForwardFailed;
        }

        void Unbind()
        {
            if (boundLoader == null)
                return;
            boundLoader.StatusChanged -= ForwardStatus;
            boundLoader.ProgressChanged -= ForwardProgress;
            boundLoader.DebugMessageAdded -= ForwardDebug;
            boundLoader.LoadingCompleted -= ForwardCompleted;
            boundLoader.LoadingFailed -= ForwardFailed;
            // Dispose relies on this reset; a later EnsureBound will attach to whatever loader the
            // composition holds at that point.
            boundLoader = null;
        }

        /// <summary>
        /// The null check is needed because the loader can raise events after every handler here
        /// has been removed.
        /// </summary>
        void ForwardStatus(string value) { if (terrainStatusChanged != null) terrainStatusChanged(value); }
        void ForwardProgress(float value) { if (terrainProgressChanged != null) terrainProgressChanged(value); }
        void ForwardDebug(string value) { if (terrainDebugMessageAdded != null) terrainDebugMessageAdded(value); }
        void ForwardCompleted() { if (terrainLoadingCompleted != null) terrainLoadingCompleted(); }
        void ForwardFailed(string value) { if (terrainLoadingFailed != null) terrainLoadingFailed(value); }

        public void Dispose()
        {
            Unbind();
            // Clears handlers after unbinding. Any later member access can rebind to a loader, but
            // nothing is relayed until new handlers are added.
            terrainStatusChanged = null;
            terrainProgressChanged = null;
            terrainDebugMessageAdded = null;
            terrainLoadingCompleted = null;
            terrainLoadingFailed = null;
        }
    }

    /// <summary>
    /// Reads through to the composition each time, with no caching or event wiring.
    /// </summary>
    internal sealed class RuntimeWorldPresentationState : IRuntimeWorldPresentationState
    {
        public bool IsTerrainLoaded { get { return RuntimeWorldComposition.TerrainLoader != null && RuntimeWorldComposition.TerrainLoader.IsLoaded; } }
    }
}
