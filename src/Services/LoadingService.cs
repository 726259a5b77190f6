using System;

namespace OBRENEX.Services
{
    /// <summary>
    /// App-wide loading state shown by the global LoadingOverlay. Scopes may nest: loading stays
    /// on until the outermost scope ends. The event may be raised off the UI thread.
    /// </summary>
    public class LoadingService
    {
        public static LoadingService Instance { get; } = new LoadingService();

        private readonly object _lock = new object();
        private int _depth;

        public bool IsLoading { get; private set; }
        public string? Message { get; private set; }

        public event Action<bool, string?>? LoadingStateChanged;

        private LoadingService()
        {
        }

        public static IDisposable BeginScope(string message)
        {
            lock (Instance._lock)
            {
                Instance._depth++;
                Instance.IsLoading = true;
                Instance.Message = message;
                // Raised inside the lock so listeners get the changes in order.
                Instance.LoadingStateChanged?.Invoke(true, message);
            }
            return new Scope();
        }

        private void EndScope()
        {
            lock (_lock)
            {
                if (--_depth > 0)
                {
                    return;
                }
                IsLoading = false;
                Message = null;
                LoadingStateChanged?.Invoke(false, null);
            }
        }

        private sealed class Scope : IDisposable
        {
            private bool _disposed;

            public void Dispose()
            {
                if (_disposed)
                {
                    return;
                }
                _disposed = true;
                Instance.EndScope();
            }
        }
    }
}
