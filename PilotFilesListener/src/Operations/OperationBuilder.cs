using System;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    /// <summary>
    /// Holds one operation and writes the whole row again after every change. Each change takes the
    /// lock of the writer it shares with the manager, whose cancel request takes the same lock.
    /// </summary>
    class OperationBuilder : IOperationBuilder
    {
        readonly ServerOperation _operation;
        readonly ILogDatabaseWriter _operationsWriter;
        readonly ILogDatabaseReader _operationsReader;

        public OperationBuilder(ServerOperation operation, ILogDatabaseWriter operationsWriter, ILogDatabaseReader operationsReader)
        {
            _operation = operation;
            _operationsWriter = operationsWriter;
            _operationsReader = operationsReader;
        }

        public IOperationBuilder ChangeStatus(ServerOperationStatus status)
        {
            lock (_operationsWriter)
            {
                _operation.Status = status;
                Apply();
            }

            return this;
        }

        public IOperationBuilder SetErrorStatus(Exception exception)
        {
            lock (_operationsWriter)
            {
                _operation.Status = ServerOperationStatus.Error;
                // Only the message is stored; the stack trace and inner exceptions are lost.
                _operation.Error = exception.Message;
                Apply();
            }

            return this;
        }

        public IOperationBuilder ChangeProgress(ServerOperationStatus status, int value)
        {
            // Progress and status are set before one write, so both reach the database in the same
            // row update.
            lock (_operationsWriter)
            {
                _operation.ProgressValue = value;
                _operation.Status = status;
                Apply();
            }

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
            // A cancel requested meanwhile stays in the row until a final status replaces it.
            if (!_operation.Status.IsCompleteStatus() && _operationsReader.GetOperation(_operation.Id).Status == ServerOperationStatus.CancellationRequested)
                _operation.Status = ServerOperationStatus.CancellationRequested;
            _operationsWriter.UpdateServerOperation(_operation);
        }
    }
}
