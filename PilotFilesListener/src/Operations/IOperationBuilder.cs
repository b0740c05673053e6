/*
 * Updates one operation's status, error or progress; each change returns the builder, so calls can
 * be chained.
 */
using System;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    public interface IOperationBuilder
    {
        IOperationBuilder ChangeStatus(ServerOperationStatus status);
        IOperationBuilder SetErrorStatus(Exception exception);
        IOperationBuilder ChangeProgress(ServerOperationStatus status, int value);
        Guid GetOperationId();
    }
}
