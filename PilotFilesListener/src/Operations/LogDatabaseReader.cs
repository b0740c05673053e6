/*
 * Serves read queries on the operations log through one SQLite connection of its own, and guards
 * every query with a lock on that connection. Recent-page and by-id reads reuse prepared commands
 * from two pools. The by-status query builds a new command on each call, because filling in its
 * parameter list rewrites the command text. Disposal releases the pooled commands before the
 * connection they use.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    class LogDatabaseReader : ILogDatabaseReader
    {
        readonly SQLiteConnection _connection;
        private readonly ReadCommandPool<ServerLogSelector> _serverLogSelector;
        private readonly ReadCommandPool<ServerOperationSelector> _operationSelector;

        public LogDatabaseReader(string filename)
        {
            // Ensures the database exists before connecting to it.
            new DatabaseCreator().CreateDatabase(filename);

            _connection = new DatabaseConnector().Connect(filename);
            // Each pooled selector wraps a command on this single connection, so pooling reuses
            // commands but never opens more connections; the connection is not thread-safe, so
            // every read takes its lock.
            _serverLogSelector = new ReadCommandPool<ServerLogSelector>(x => new ServerLogSelector(_connection));
            _operationSelector = new ReadCommandPool<ServerOperationSelector>(x => new ServerOperationSelector(_connection));
        }

        public IReadOnlyList<ServerOperation> GetRecentOperations(int limit, int offset = 0)
        {
            lock (_connection)
                return _serverLogSelector.ReadList(x => x.SelectRecent(limit, offset));
        }

        public IReadOnlyList<ServerOperation> GetOperationsByStatus(ServerOperationStatus[] statuses)
        {
            // The selector is disposed after the read, so its command lives only for this call.
            lock (_connection)
                using (var selector = new ServerLogOperationsByStatusSelector(_connection))
                    return selector.Select(statuses);
        }

        public ServerOperation GetOperation(Guid operationId)
        {
            lock (_connection)
                return _operationSelector.ReadDto(x => x.Select(operationId));
        }

        public void Dispose()
        {
            _serverLogSelector.Dispose();
            _operationSelector.Dispose();
            _connection.Dispose();
        }
    }
}
