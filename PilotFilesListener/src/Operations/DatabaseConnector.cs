using System.Data.SQLite;

namespace PilotFilesListener.Operations
{
    /// <summary>
    /// Opens connections to the SQLite operations journal.
    /// </summary>
    internal class DatabaseConnector
    {
        public SQLiteConnection Connect(string filename)
        {
            var connection = new SQLiteConnection($"Data Source={filename}");
            connection.Open();
            return connection;
        }
    }
}
