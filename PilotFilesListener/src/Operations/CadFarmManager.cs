/*
 * Answers CAD farm operation requests by forwarding them to the operations log and the repeat
 * processing service, and reports the running assembly's version.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    internal class CadFarmManager : ICadFarmOperationManager
    {
        private readonly ILogOperationsManager _operationsManager;
        private readonly IRepeatProcessingService _repeatProcessingService;

        public CadFarmManager(ILogOperationsManager operationsManager, IRepeatProcessingService repeatProcessingService)
        {
            _operationsManager = operationsManager;
            _repeatProcessingService = repeatProcessingService;
        }
        public string GetVersion()
        {
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public IReadOnlyList<ServerOperation> GetResentServerOperations(int limit, int offset)
        {
            return _operationsManager.GetRecentServerOperations(limit, offset);
        }

        public void RequestCancelProcessing(Guid operationId)
        {
            _operationsManager.RequestCancelOperation(operationId);
        }

        /// <summary>
        /// Looks up the logged operation and reprocesses the object stored as its IfcObjectId.
        /// RepeatProcessingService loads that object afresh, so the repeat uses its current state.
        /// </summary>
        public void RequestRepeatProcessing(Guid operationId)
        {
            var operation = _operationsManager.GetOperation(operationId);
            _repeatProcessingService.Process(operation.IfcObjectId);
        }
    }
}
