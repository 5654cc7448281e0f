/*
 * Wraps a layer id and forwards open checks, closing and unregistering to UiScreenRouter; once
 * disposed, IsOpen reports false and Close does nothing.
 */
using System;

namespace Garrovan.Game.UI.Navigation
{
    public sealed class UiLayerHandle : IDisposable
    {
        private readonly string id;
        private bool disposed;

        internal UiLayerHandle(string id)
        {
            this.id = id;
        }

        public string Id => id;

        public bool IsOpen => !disposed && UiScreenRouter.IsOpen(id);

        public void Close()
        {
            if (!disposed) UiScreenRouter.Close(id);
        }

        public void Dispose()
        {
            if (disposed) return;
            // The flag is set before unregistering, so repeated Dispose calls unregister only
            // once.
            disposed = true;
            UiScreenRouter.Unregister(id);
        }
    }
}
