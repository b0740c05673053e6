/*
 * Loads one operation by id through a prepared command whose id parameter is reset on each call,
 * and returns null when no row matches. The static Read maps the current row of any reader over
 * the server_operations table into a ServerOperation. The recent-page and by-status selectors use
 * it too, so all three share one column mapping.
 */
using System;
using System.Data;
using System.Data.SQLite;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    class ServerOperationSelector : IDisposable
    {
        private readonly SQLiteCommand _command;
        private readonly SQLiteParameter _idParameter;

        public ServerOperationSelector(SQLiteConnection connection)
        {
            _command = new SQLiteCommand(connection)
            {
                CommandText = "SELECT * FROM [server_operations] WHERE id = @id"
            };

            _idParameter = new SQLiteParameter { DbType = DbType.Guid, ParameterName = "@id" };
            _command.Parameters.Add(_idParameter);
        }

        public ServerOperation Select(Guid operationId)
        {
            _idParameter.Value = operationId;
            using (var reader = _command.ExecuteReader())
                return reader.Read() ? Read(reader) : null;
        }

        public void Dispose()
        {
            _command.Dispose();
        }

        /// <summary>
        /// Columns are read by name, so every query passed in must select at least these nine
        /// columns, as SELECT * does.
        /// </summary>
        public static ServerOperation Read(SQLiteDataReader reader)
        {
            return new ServerOperation
            {
                Id = (Guid)reader["id"],
                Status = (ServerOperationStatus)Convert.ToInt32(reader["status_code"]),
                Kind = (ServerOperationKind)Convert.ToInt32(reader["kind_code"]),
                FileName = reader["file_name"].ToString(),
                IfcObjectId = (Guid)reader["file_id"],
                TimeStampUtc = DateTime.Parse(reader["time_stamp"].ToString()),
                UserId = Convert.ToInt32(reader["user_id"]),
                ProgressValue = Convert.ToInt32(reader["progress_value"]),
                Error = reader["error"].ToString(),
            };
        }
    }
}
