/*
 * Writes an operation row to the log and opens transactions on its connection.
 */
using System;
using System.Data;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    interface ILogDatabaseWriter : IDisposable
    {
        void UpdateServerOperation(ServerOperation cadOperation);
        IDbTransaction BeginTransaction();
    }
}
