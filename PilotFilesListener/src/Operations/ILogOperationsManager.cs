/*
 * Creates tracked operations and returns builders for them, marks operations for cancellation, and
 * reads operations back by id or as a page of recent ones.
 */
using System;
using System.Collections.Generic;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    public interface ILogOperationsManager
    {
        IOperationBuilder CreateOperation(int creatorId, string filename, Guid ifcObjectId);
        void RequestCancelOperation(Guid id);
        IReadOnlyList<ServerOperation> GetRecentServerOperations(int limit, int offset = 0);
        bool IsOperationCancellationRequested(Guid operationId);
        ServerOperation GetOperation(Guid operationId);
    }
}
