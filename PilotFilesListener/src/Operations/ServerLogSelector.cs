/*
 * Returns one page of log rows, newest first by time stamp, through a single prepared command
 * whose limit and offset are reassigned on each call. Rows are mapped by
 * ServerOperationSelector.Read into a new list, so the caller owns the result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    class ServerLogSelector : IDisposable
    {
        private readonly SQLiteCommand _command;
        private readonly SQLiteParameter _limitParameter;
        private readonly SQLiteParameter _offsetParameter;

        public ServerLogSelector(SQLiteConnection connection)
        {
            _command = new SQLiteCommand(connection)
            {
                CommandText = "SELECT * FROM [server_operations] ORDER BY time_stamp DESC LIMIT @limit OFFSET @offset"
            };

            // The parameters are kept in fields, so each call only sets their values. Two threads
            // sharing one instance would mix those values, which the pool's exclusive access and
            // the reader's lock prevent.
            _limitParameter = new SQLiteParameter { DbType = DbType.Int32, ParameterName = "@limit" };
            _offsetParameter = new SQLiteParameter { DbType = DbType.Int32, ParameterName = "@offset" };

            _command.Parameters.Add(_limitParameter);
            _command.Parameters.Add(_offsetParameter);
        }

        public IReadOnlyList<ServerOperation> SelectRecent(int limit, int offset = 0)
        {
            // For example, limit 20 and offset 40 skip the 40 newest rows and return the next 20,
            // or fewer near the end.
            _limitParameter.Value = limit;
            _offsetParameter.Value = offset;

            using (var reader = _command.ExecuteReader())
            {
                var items = new List<ServerOperation>();

                while (reader.Read())
                {
                    items.Add(ServerOperationSelector.Read(reader));
                }

                return items;
            }
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
