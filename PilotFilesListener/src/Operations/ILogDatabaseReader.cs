/*
 * Reads operations from the log: a page of recent ones, those with given statuses, or one by id.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    interface ILogDatabaseReader : IDisposable
    {
        IReadOnlyList<ServerOperation> GetRecentOperations(int limit, int offset);
        IReadOnlyList<ServerOperation> GetOperationsByStatus(ServerOperationStatus[] statuses);
        ServerOperation GetOperation(Guid operationId);
    }
}
