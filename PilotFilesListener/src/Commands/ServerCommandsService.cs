/*
 * Registers this process as the command processor for rvt files and connects its handlers to the
 * remote commands API. Settings are written only when the stored name differs from this
 * processor's name, so repeated starts leave the settings object untouched. The repeat processing
 * service handles file operations, and a new CadFarmManager, built from the operations manager and
 * that same service, handles farm operations.
 */
using Ascon.Pilot.BimConverters.Core;
using PilotFilesListener.Operations;

namespace PilotFilesListener.Commands
{
    class ServerCommandsService
    {
        private readonly IRemoteCommandsApi _remoteCommandsApi;
        private readonly ILogOperationsManager _operationsManager;
        private readonly IRepeatProcessingService _repeatProcessingService;
        private readonly IGlobalSettings _settingsReader;
        private readonly string _commandProcessorName;

        public ServerCommandsService(IRemoteCommandsApi remoteCommandsApi, 
            ILogOperationsManager operationsManager, 
            IRepeatProcessingService repeatProcessingService,
            IGlobalSettings settingsReader,
            string commandProcessorName)
        {
            _remoteCommandsApi = remoteCommandsApi;
            _operationsManager = operationsManager;
            _repeatProcessingService = repeatProcessingService;
            _settingsReader = settingsReader;
            _commandProcessorName = commandProcessorName;
        }

        public void RegisterCommands()
        {
            // A null stored value also differs, so the first run registers the name.
            if (_settingsReader.GetCommandProcessor("rvt") != _commandProcessorName)
                _settingsReader.RegisterCommandProcessor("rvt", _commandProcessorName);
                        
            _remoteCommandsApi.RegisterCommandHandler<IFileOperationManager>(_repeatProcessingService);

            var commandsManager = new CadFarmManager(_operationsManager, _repeatProcessingService);
            _remoteCommandsApi.RegisterCommandHandler<ICadFarmOperationManager>(commandsManager);
        }
    }
}
