/*
 * Selects log rows whose status code is in a given set, by expanding the {status} placeholder into
 * one parameter per status. An empty set returns an empty array without touching the command. The
 * expansion rewrites the command text, so each instance serves one Select call.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    class ServerLogOperationsByStatusSelector : IDisposable
    {
        readonly SQLiteCommand _command;

        public ServerLogOperationsByStatusSelector(SQLiteConnection connection)
        {
            _command = new SQLiteCommand(connection)
            {
                CommandText = "SELECT * FROM [server_operations] WHERE status_code IN ({status})"
            };
        }

        public IReadOnlyList<ServerOperation> Select(ServerOperationStatus[] statuses)
        {
            if (!statuses.Any())
                return Array.Empty<ServerOperation>();
            
            // For example, two statuses give @status1,@status2, each bound as the status's int
            // code with string type.
            _command.AddArrayParameters("status", statuses.Cast<int>(), DbType.String);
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
