using System;
using System.Collections.Generic;

namespace PilotFilesListener.Operations
{
    /// <summary>
    /// Creates one manager with its own adapter and hands the same manager out on later calls; the
    /// adapter is kept here until the factory is disposed.
    /// </summary>
    public class OperationManagerFactory : IOperationManagerFactory, IDisposable
    {
        private readonly HashSet<IDisposable> _disposables = new HashSet<IDisposable>();
        private ILogOperationsManager _manager;

        public ILogOperationsManager CreateOperationsManager()
        {
            if (_manager != null)
                return _manager;

            var adapter = new LogDatabaseAdapter(SpecialDirectoryProvider.LogOperationsDatabaseFilename);
            _disposables.Add(adapter);

            // The manager cancels unfinished operations in its constructor, so it is made only once:
            // a later call, such as a reconnect, must not cancel operations that are still running.
            return _manager = new LogOperationsManager(adapter);
        }

        public void Dispose()
        {
            foreach (var disposable in _disposables)
                disposable?.Dispose();
        }
    }
}
