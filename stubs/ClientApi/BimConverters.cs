// Stand-in for the document server's BIM converters library: the Ascon.Pilot.BimConverters.Core
// types this project calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ascon.Pilot.Common;
using Ascon.Pilot.Server.Api.Contracts;

namespace Ascon.Pilot.BimConverters.Core
{
    public interface IConverterToIFC
    {
        string Convert(string path);
        string Name { get; }
    }

    /// <summary>
    /// Canceling is the same value as CancellationRequested, and Canceled as Cancelled.
    /// </summary>
    public enum ServerOperationStatus
    {
        Unknown, Waiting, Downloading, DirectoryCreating, Converting, Uploading, Completed,
        CancellationRequested, Canceling = CancellationRequested, Cancelled, Canceled = Cancelled, Error
    }

    public static class ServerOperationStatusExtensions
    {
        public static bool IsCompleteStatus(this ServerOperationStatus status) =>
            status == ServerOperationStatus.Completed || status == ServerOperationStatus.Cancelled || status == ServerOperationStatus.Error;
    }

    public enum ServerOperationKind { ConversionWork }

    public class ServerOperation : IProvideDto<ServerOperation>
    {
        public Guid Id { get; set; }
        public ServerOperationStatus Status { get; set; }
        public ServerOperationKind Kind { get; set; }
        public string FileName { get; set; }
        public Guid IfcObjectId { get; set; }
        public DateTime TimeStampUtc { get; set; }
        public int UserId { get; set; }
        public int ProgressValue { get; set; }
        public string Error { get; set; }

        [JsonIgnore]
        public ServerOperation Dto => this;
    }

    public interface ICadFarmOperationManager
    {
        string GetVersion();
        IReadOnlyList<ServerOperation> GetResentServerOperations(int limit, int offset);
        void RequestCancelProcessing(Guid operationId);
        void RequestRepeatProcessing(Guid operationId);
    }

    public interface IFileOperationManager
    {
        void Process(Guid ifcObjectId);
    }

    public static class BimGlobalSettings
    {
        public static readonly Guid SettingsObjectId = new Guid("{6B5E9C1D-3E4A-4C1B-9E0A-2F1D7C8B5A40}");
        public const string FileSettingsAttributePrefix = "bim_file_processor_";
    }

    public enum SourceFilesProcessingType { Manual, Auto }

    public class CommonSettings
    {
        public SourceFilesProcessingType SourceFilesProcessingType { get; set; }
    }

    public interface IRemoteCommandsApi
    {
        void RegisterCommandHandler<T>(T handler);
    }

    /// <summary>
    /// Tells the server which interfaces this processor answers and runs each call the server relays.
    /// </summary>
    public class RemoteCommandsApi : IRemoteCommandsApi, IServerCommandCallback
    {
        private readonly Dictionary<string, Tuple<Type, object>> _handlers = new Dictionary<string, Tuple<Type, object>>();
        private readonly IServerCommandApi _serverCommandApi;
        private readonly string _processorName;

        public RemoteCommandsApi(Func<IServerCommandCallback, IServerCommandApi> getServerCommandApi, string processorName)
        {
            _processorName = processorName;
            _serverCommandApi = getServerCommandApi(this);
        }

        public void RegisterCommandHandler<T>(T handler)
        {
            _handlers[typeof(T).Name] = Tuple.Create(typeof(T), (object)handler);
            _serverCommandApi.RegisterCommandHandler(_processorName, typeof(T).Name);
        }

        public void InvokeCommand(Guid requestId, string interfaceName, string methodName, JsonElement[] arguments)
        {
            string result = null, error = null;
            try
            {
                var handler = _handlers[interfaceName];
                result = JsonSerializer.Serialize(Push.Invoke(handler.Item2, handler.Item1.GetMethod(methodName), arguments));
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            _serverCommandApi.SendCommandResult(requestId, result, error);
        }
    }
}
