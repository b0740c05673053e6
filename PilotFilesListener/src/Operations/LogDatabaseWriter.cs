/*
 * Writes operation rows on its own SQLite connection and reuses one prepared updater for all
 * writes. A private lock serializes updates, transaction starts and disposal. Disposal therefore
 * cannot happen in the middle of a write, and two writes never set the updater's shared parameters
 * at the same time.
 */
using System.Data;
using System.Data.SQLite;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    class LogDatabaseWriter : ILogDatabaseWriter
    {
        readonly SQLiteConnection _connection;
        private readonly ServerLogUpdater _serverLogUpdater;
        private readonly object _writeLock = new object();


        public LogDatabaseWriter(string filename)
        {
            new DatabaseCreator().CreateDatabase(filename);

            _connection = new DatabaseConnector().Connect(filename);
            _serverLogUpdater = new ServerLogUpdater(_connection);
        }

        public void UpdateServerOperation(ServerOperation cadOperation)
        {
            lock (_writeLock)
                _serverLogUpdater.Update(cadOperation);
        }

        public IDbTransaction BeginTransaction()
        {
            lock (_writeLock)
                return _connection.BeginTransaction(IsolationLevel.ReadCommitted);
        }

        public void Dispose()
        {
            lock (_writeLock)
            {
                _serverLogUpdater.Dispose();
                _connection.Dispose();
            }
        }
    }
}
