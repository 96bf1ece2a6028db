/*
 * Runs a caller-supplied action when disposed, so a using block can release or undo something on
 * exit; only the first Dispose call runs it.
 */
using System;

namespace Evritra.VantageService.Utilities
{
    public class DisposeAction : IDisposable
    {
        private readonly Action _action;
        private bool _disposed;

        public DisposeAction(Action action)
        {
            _action = action;
        }

        public void Dispose() => Dispose(true);

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed) return;
            if (disposing)
            {
                _action?.Invoke();
            }
            _disposed = true;
        }
    }
}
