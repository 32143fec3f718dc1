/*
 * Gives subclasses a Dispose that runs their Dispose(bool) at most once, with true, and then
 * suppresses finalization.
 */
using System;

namespace RennoVex.Internal
{
    public abstract class AbstractFullyDisposable : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void Dispose(bool disposing);
    }
}
