/*
 * Opens a writer and a reader on the same database file, each with its own connection, and
 * disposes both together. The getters return those same instances on every call, so all users
 * share them.
 */
namespace PilotFilesListener.Operations
{
    class LogDatabaseAdapter : ILogDatabaseAdapter
    {
        readonly ILogDatabaseWriter _writer;
        readonly ILogDatabaseReader _reader;

        public LogDatabaseAdapter(string filename)
        {
            _writer = new LogDatabaseWriter(filename);
            _reader = new LogDatabaseReader(filename);
        }

        public ILogDatabaseReader GetReader() => _reader;

        public ILogDatabaseWriter GetWriter() => _writer;

        public void Dispose()
        {
            _writer?.Dispose();
            _reader?.Dispose();
        }
    }
}
