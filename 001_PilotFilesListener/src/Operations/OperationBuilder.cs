using System;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    /// <summary>
    /// Holds one operation and writes the whole row again after every change.
    /// </summary>
    class OperationBuilder : IOperationBuilder
    {
        readonly ServerOperation _operation;
        readonly ILogDatabaseWriter _operationsWriter;

        public OperationBuilder(ServerOperation operation, ILogDatabaseWriter operationsWriter)
        {
            _operation = operation;
            _operationsWriter = operationsWriter;
        }

        public IOperationBuilder ChangeStatus(ServerOperationStatus status)
        {
            _operation.Status = status;
            Apply();

            return this;
        }

        public IOperationBuilder SetErrorStatus(Exception exception)
        {
            _operation.Status = ServerOperationStatus.Error;
            // Only the message is stored; the stack trace and inner exceptions are lost.
            _operation.Error = exception.Message;
            Apply();

            return this;
        }

        public IOperationBuilder ChangeProgress(ServerOperationStatus status, int value)
        {
            // Progress and status are set before one write, so both reach the database in the same
            // row update.
            _operation.ProgressValue = value;
            _operation.Status = status;
            Apply();

            return this;
        }

        public Guid GetOperationId()
        {
            return _operation.Id;
        }

        private void Apply()
        {
            // Этот класс используется с нескольких разных потоков одновременно.
            // Потому что это поле передается в обработчик операции в ICadFarmProcessor и обработчик CAD-источника (например, Revit).
            _operationsWriter.UpdateServerOperation(_operation);
        }
    }
}
