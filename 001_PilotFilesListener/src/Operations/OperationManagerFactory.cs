using System;
using System.Collections.Generic;

namespace PilotFilesListener.Operations
{
    /// <summary>
    /// Each created manager gets its own adapter, kept here until the factory is disposed.
    /// </summary>
    public class OperationManagerFactory : IOperationManagerFactory, IDisposable
    {
        private readonly HashSet<IDisposable> _disposables = new HashSet<IDisposable>();

        public ILogOperationsManager CreateOperationsManager()
        {
            // All managers share the same database file but each opens its own connections.
            var adapter = new LogDatabaseAdapter(SpecialDirectoryProvider.LogOperationsDatabaseFilename);
            _disposables.Add(adapter);

            // The manager cancels unfinished operations in its constructor, so each call repeats
            // that cleanup.
            return new LogOperationsManager(adapter);
        }

        public void Dispose()
        {
            foreach (var disposable in _disposables)
                disposable?.Dispose();
        }
    }
}
