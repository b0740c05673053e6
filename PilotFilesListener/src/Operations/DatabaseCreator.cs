using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using log4net;

namespace PilotFilesListener.Operations
{
    internal class DatabaseCreator
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(DatabaseCreator));

        /// <summary>
        /// SQLite's 'NOW' is UTC, so a row inserted without time_stamp gets the current UTC time as
        /// text with milliseconds.
        /// </summary>
        private string CreateServerLogDatabaseScript => @"
            CREATE TABLE [server_operations] (
                [id] GUID PRIMARY KEY,
                [status_code] INTEGER,
                [kind_code] INTEGER,
                [file_name] TEXT,
                [file_id] GUID,
                [time_stamp] TIMESTAMP DATETIME DEFAULT(STRFTIME('%Y-%m-%d %H:%M:%f', 'NOW')),
                [user_id] INTEGER,
                [progress_value] INTEGER,
                [error] TEXT
            );
            ";

        public void CreateDatabase(string filename)
        {
            using (var connection = new DatabaseConnector().Connect(filename))
            {
                // Any existing table counts as a schema, so the create script runs only on a
                // database file with no tables.
                if (!HasSchema(connection))
                {
                    ApplySchema(CreateServerLogDatabaseScript, connection);
                }

                // This also runs after creation; a new database starts at user_version 0 and
                // receives any update keyed from 0 onward.
                UpdateJournalDatabase(connection);
            }
        }

        private bool HasSchema(SQLiteConnection connection)
        {
            using (var schemaObjects = connection.GetSchema("Tables"))
                return schemaObjects.Rows.Count > 0;
        }

        private void ApplySchema(string databaseScript, SQLiteConnection connection)
        {
            using (var command = new SQLiteCommand(databaseScript, connection))
            {
                command.CommandType = CommandType.Text;
                command.ExecuteNonQuery();
            }
        }

        private void UpdateJournalDatabase(SQLiteConnection journalConnection)
        {
            var databaseVersion = DatabaseVersion(journalConnection);
            var updateScripts = GetUpdateJournalSchema();
            using (var transaction = journalConnection.BeginTransaction())
            {
                // Scripts chain by version: with scripts keyed 0 (to 1) and 1 (to 2), a database
                // at 0 runs both and stops at 2, where no key matches. Each script must therefore
                // set a version different from its own key.
                while (updateScripts.ContainsKey(databaseVersion))
                {
                    Logger.Info($"Запущен скрипт обновления базы {journalConnection.DataSource} до версии {databaseVersion.ToString(CultureInfo.InvariantCulture)}");
                    try
                    {
                        var script = updateScripts[databaseVersion];
                        script.UpdateJournal(journalConnection);
                        script.UpdatePragma(journalConnection);
                        databaseVersion = DatabaseVersion(journalConnection);
                        Logger.Info($"База {journalConnection.DataSource} успешно обновлена до версии {databaseVersion.ToString(CultureInfo.InvariantCulture)}");
                    }
                    catch (Exception ex)
                    {
                        // The error is rethrown, so Commit is skipped and disposing the
                        // transaction rolls back every script run in this call.
                        Logger.Fatal($"При обновлении базы {journalConnection.DataSource} до версии {databaseVersion.ToString(CultureInfo.InvariantCulture)} произошла ошибка.", ex);
                        throw;
                    }
                }
                transaction.Commit();
            }
        }

        private long DatabaseVersion(SQLiteConnection connection)
        {
            using (var pragmaCommand = new SQLiteCommand("PRAGMA user_version", connection))
                return (long)pragmaCommand.ExecuteScalar();
        }

        private static Dictionary<long, DatabaseUpdateScript> GetUpdateJournalSchema()
        {
            // With no entries, the loop in UpdateJournalDatabase finds no key and commits an empty
            // transaction.
            return new Dictionary<long, DatabaseUpdateScript>
            {
            };
        }
    }

    /// <summary>
    /// Base for one schema step: override the update methods as needed and give the version that
    /// UpdatePragma writes afterwards.
    /// </summary>
    internal abstract class DatabaseUpdateScript
    {
        public abstract int PragmaToVersion { get; }

        public virtual void UpdateModelPart(SQLiteConnection connection)
        {

        }

        public virtual void UpdateJournal(SQLiteConnection journalConnection)
        {

        }

        public void UpdatePragma(SQLiteConnection connection)
        {
            ExecuteSql(connection,$"PRAGMA user_version = {PragmaToVersion};");
        }

        protected void ExecuteSql(SQLiteConnection connection, string sql)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                command.CommandType = CommandType.Text;
                command.ExecuteNonQuery();
            }
        }
    }
}
