/*
 * Connects to the Pilot server and, on each successful connection, builds the conversion pipeline.
 * StartListen creates the HTTP client and passes it to ConnectionService, which calls Connected
 * after login. Connected opens the database and wires a Backend to a ServerCallback, then builds
 * the file processing service, change processor and event processor, and registers remote
 * commands. Acknowledgements from the change processor reach the server through AcceptChange and
 * the current event processor. Dispose disconnects and releases the processing service and HTTP
 * client.
 */
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Server.Api.Contracts;
using log4net;
using PilotFilesListener.Commands;
using PilotFilesListener.Operations;
using PilotFilesListener.Settings;
using System;

namespace PilotFilesListener
{
    public class Client : IConnectionListener, IDisposable
    {
        private readonly ILog _logger;
        private PilotHttpClientWrapper _client;
        private Settings.Settings _settings;
        private readonly IConnectionService _connectionService;
        private readonly IConverterToIFC _converter;
        private readonly IOperationManagerFactory _operationManagerFactory;
        private FileProcessingService _fileProcessingService;
        private EventChangesProcessor _eventChangesProcessor;

        public Client(ILog logger, IConverterToIFC converter, IOperationManagerFactory operationManagerFactory)
        {
            _logger = logger;
            _converter = converter;
            _operationManagerFactory = operationManagerFactory;
            _connectionService = new ConnectionService();
        }

        /// <summary>
        /// Must run before Connected can work, since Connected reads _settings and _client. Connect
        /// blocks until login succeeds, retrying stops, or an error that retrying cannot cure is
        /// thrown.
        /// </summary>
        public void StartListen(Settings.Settings settings)
        {
            _settings = settings;
            var credentials = ConnectionCredentials.GetConnectionCredentials(_settings.ConnectionParams);
            _client = new PilotHttpClientWrapper(credentials.GetConnectionString(), credentials.GetConnectionProxy());
            _connectionService.Init(_client, credentials, this);
            _connectionService.Connect();
        }

        /// <summary>
        /// Subscriptions are forwarded to the connection service, so handlers see both successful
        /// connects and retryable failures.
        /// </summary>
        public event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged
        {
            add => _connectionService.ConnectionStateChanged += value;
            remove => _connectionService.ConnectionStateChanged -= value;
        }

        /// <summary>
        /// The null checks cover a client that never started or never connected.
        /// </summary>
        public void Dispose()
        {
            _connectionService.Disconnect();
            _fileProcessingService?.Dispose();
            _client?.Dispose();
        }

        public void Connected()
        {
            _logger.Debug("Connected.");
            // The database is opened through an API with no callback before the callback-bound
            // server API is requested.
            _client.GetServerApi(null).OpenDatabase();

            var callback = new ServerCallback();

            var operationManager = _operationManagerFactory.CreateOperationsManager();
            var convertingQueue = new ConvertingQueue(_converter, _logger);

            var serverApi = _client.GetServerApi(callback);
            var fileArchiveApi = _client.GetFileArchiveApi();
            var credentials = ConnectionCredentials.GetConnectionCredentials(_settings.ConnectionParams);
            var storageProvider = new StorageProvider();
            // The backend resolves its current person from this username.
            var backend = new Backend(new FileUploader(fileArchiveApi, storageProvider), serverApi, credentials.Username);
            // Server pushes about objects and metadata now reach the backend and, through it,
            // subscribers such as the file processing service.
            callback.RegisterListener(backend);

            var filesController = new FilesController(fileArchiveApi, _settings, backend, storageProvider);
            // A reconnect builds the pipeline again; the previous service's subscription ends here.
            _fileProcessingService?.Dispose();
            _fileProcessingService = new FileProcessingService(backend);

            // AcceptChange is passed instead of the event processor, which does not exist yet. It
            // looks up _eventChangesProcessor at call time, so after a reconnect acknowledgements
            // go to the newest one.
            var changeProcessor = new ChangeProcessor(AcceptChange, convertingQueue, operationManager, filesController, _logger);
            _eventChangesProcessor = new EventChangesProcessor(_settings, _client, _logger, changeProcessor, _fileProcessingService);
            // Subscribes to the rules and then replays missed changes, so changes made while
            // disconnected are handled.
            _eventChangesProcessor.StartListen();

            var repeatProcessingService = new RepeatProcessingService(changeProcessor, backend);

            var remoteCommandsApi = new RemoteCommandsApi(_client.GetServerCommandApi, _converter.Name);
            var globalSettings = new GlobalSettings(backend);
            var serverCommandsService = new ServerCommandsService(remoteCommandsApi, operationManager, repeatProcessingService, globalSettings, _converter.Name);
            serverCommandsService.RegisterCommands();
        }

        /// <summary>
        /// Only logs; reconnecting is driven by ConnectionService.
        /// </summary>
        public void Disconnected(Exception exception = null)
        {
            _logger.Debug("Disconnected.");
            if (exception != null)
            {
                _logger.Debug(exception.Message);
            }
        }

        private void AcceptChange(Guid changesetId, Guid ruleId)
        {
            // Before the first connection completes this is null, and the acknowledgement is
            // dropped.
            _eventChangesProcessor?.AcceptChange(changesetId, ruleId);
        }
    }
}
