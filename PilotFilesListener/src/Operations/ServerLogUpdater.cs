/*
 * Writes a whole operation as one row with INSERT OR REPLACE. SQLite replaces the row that the new
 * one conflicts with on a unique key, and inserts otherwise; the builders rely on repeated writes
 * of one id updating its row. One prepared command and its parameter objects are built once.
 * Update only copies the operation's fields into those parameters and executes. Since every call
 * writes all eight columns, callers keep the full operation in memory and pass it on each change,
 * as the builders do.
 */
using System;
using System.Data;
using System.Data.SQLite;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    class ServerLogUpdater : IDisposable
    {
        private readonly SQLiteCommand _command;
        private readonly SQLiteParameter _paramId;
        private readonly SQLiteParameter _paramStatusCode;
        private readonly SQLiteParameter _paramKindCode;
        private readonly SQLiteParameter _paramFileName;
        private readonly SQLiteParameter _paramFileId;
        private readonly SQLiteParameter _paramUserId;
        private readonly SQLiteParameter _paramProgressValue;
        private readonly SQLiteParameter _paramError;

        public ServerLogUpdater(SQLiteConnection connection)
        {
            _command = new SQLiteCommand(connection)
            {
                CommandText =
                "INSERT OR REPLACE INTO [server_operations] (id, status_code, kind_code, file_name, file_id, user_id, progress_value, error)" +
                                " VALUES (@id, @status_code, @kind_code, @file_name, @file_id, @user_id, @progress_value, @error)"
            };

            // Parameters bind by name, so the order in which they are added need not match the
            // column list; error is added before progress_value.
            _paramId = new SQLiteParameter { DbType = DbType.Guid, ParameterName = "@id" };
            _paramStatusCode = new SQLiteParameter { DbType = DbType.Int32, ParameterName = "@status_code" };
            _paramKindCode = new SQLiteParameter { DbType = DbType.Int32, ParameterName = "@kind_code" };
            _paramFileName = new SQLiteParameter { DbType = DbType.String, ParameterName = "@file_name" };
            _paramFileId = new SQLiteParameter { DbType = DbType.Guid, ParameterName = "@file_id" };
            _paramUserId = new SQLiteParameter { DbType = DbType.Int32, ParameterName = "@user_id" };
            _paramError = new SQLiteParameter { DbType = DbType.String, ParameterName = "@error" };
            _paramProgressValue = new SQLiteParameter { DbType = DbType.Int32, ParameterName = "@progress_value" };

            _command.Parameters.Add(_paramId);
            _command.Parameters.Add(_paramStatusCode);
            _command.Parameters.Add(_paramKindCode);
            _command.Parameters.Add(_paramFileName);
            _command.Parameters.Add(_paramFileId);
            _command.Parameters.Add(_paramUserId);
            _command.Parameters.Add(_paramError);
            _command.Parameters.Add(_paramProgressValue);
        }

        public void Update(ServerOperation cadOperation)
        {
            _paramId.Value = cadOperation.Id;
            // Enums are stored as their int codes, which ServerOperationSelector.Read casts back.
            // Renumbering an enum member changes the meaning of rows already stored.
            _paramStatusCode.Value = (int)cadOperation.Status;
            _paramKindCode.Value = (int)cadOperation.Kind;
            _paramFileName.Value = cadOperation.FileName;
            _paramFileId.Value = cadOperation.IfcObjectId;
            _paramUserId.Value = cadOperation.UserId;
            _paramProgressValue.Value = cadOperation.ProgressValue;
            _paramError.Value = cadOperation.Error;
            _command.ExecuteNonQuery();
        }

        public void Dispose()
        {
            _command.Dispose();
        }
    }
}
