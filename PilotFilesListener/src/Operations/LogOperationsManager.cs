using System;
using System.Collections.Generic;
using System.Linq;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    /// <summary>
    /// Creates and tracks conversion operations and, on construction, cancels any that were left
    /// unfinished.
    /// </summary>
    class LogOperationsManager : ILogOperationsManager
    {
        readonly ILogDatabaseWriter _writer;
        private readonly ILogDatabaseReader _reader;

        public LogOperationsManager(ILogDatabaseAdapter adapter)
        {
            _writer = adapter.GetWriter();
            _reader = adapter.GetReader();

            // Runs before any new operation can be created, so only operations left over from an
            // earlier run get cancelled.
            Initialize();
        }

        private void Initialize()
        {
            // Получаем список операций с отличными от итоговыми статусами, потому что экземпляр библиотеки уже мертв и не сможет отправить отмену лопнувшей операции
            var notCompleteStatuses = Enum.GetValues(typeof(ServerOperationStatus))
                .Cast<ServerOperationStatus>()
                .Where(value => !value.IsCompleteStatus())
                .ToArray();

            // Every status that is not final is requested, so a stuck operation is found whatever
            // stage it reached.
            var damagedOperations = _reader.GetOperationsByStatus(notCompleteStatuses);

            // Прерываем любые лопнувшие операции
            foreach (var damagedOperation in damagedOperations)
            {
                // The whole row is rewritten with the new status; progress and error keep their
                // stored values.
                damagedOperation.Status = ServerOperationStatus.Cancelled;
                _writer.UpdateServerOperation(damagedOperation);
            }
        }

        public IOperationBuilder CreateOperation(int creatorId, string filename, Guid ifcObjectId)
        {
            var operation = new ServerOperation
            {
                Id = Guid.NewGuid(),
                Kind = ServerOperationKind.ConversionWork,
                Status = ServerOperationStatus.Unknown,
                UserId = creatorId,
                FileName = filename,
                IfcObjectId = ifcObjectId
            };

            _writer.UpdateServerOperation(operation);
            return new OperationBuilder(operation, _writer, _reader);
        }

        public void RequestCancelOperation(Guid id)
        {
            // Throws NullReferenceException if the id is unknown, since the reader returns null
            // for a missing row.
            // Taken with the builders' lock, so a builder cannot write its own status over the
            // request.
            lock (_writer)
            {
                var operation = _reader.GetOperation(id);
                // Finished operations keep their final status; cancelling them has no effect.
                if (operation.Status.IsCompleteStatus())
                    return;

                operation.Status = ServerOperationStatus.CancellationRequested;
                _writer.UpdateServerOperation(operation);
            }
        }

        public IReadOnlyList<ServerOperation> GetRecentServerOperations(int limit, int offset = 0) => 
            _reader.GetRecentOperations(limit, offset).ToList();

        public bool IsOperationCancellationRequested(Guid operationId) =>
            _reader.GetOperation(operationId).Status == ServerOperationStatus.CancellationRequested;

        public ServerOperation GetOperation(Guid operationId) => 
            _reader.GetOperation(operationId);
    }
}
