// Stand-in for the document server's client library: the Ascon.Pilot.Server.Api,
// .Server.Api.Contracts and .Transport types this project calls, written from its callers.
// HttpPilotClient talks HTTP with JSON to the stand-in server in stubs/DocumentServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using Ascon.Pilot.Common;
using Ascon.Pilot.Common.Connection;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api.Contracts;
using Ascon.Pilot.Transport;

namespace Ascon.Pilot.Transport
{
    /// <summary>
    /// The server could not be reached.
    /// </summary>
    public class TransportException : Exception
    {
        public TransportException(string message, Exception innerException) : base(message, innerException) { }
    }
}

namespace Ascon.Pilot.Server.Api.Contracts
{
    public interface IAuthenticationApi
    {
        void Login(string databaseName, string login, string protectedPassword, bool useWindowsAuth, int licenseCode);
    }

    public interface IServerApi
    {
        void OpenDatabase();
        IEnumerable<DPerson> LoadPeople();
        IEnumerable<DObject> GetObjects(Guid[] ids);
        DMetadata GetMetadata(long localVersion);
        void Change(DChangesetData changeset);
    }

    public interface IFileArchiveApi
    {
        long GetFilePosition(Guid id);
        byte[] GetFileChunk(Guid id, long pos, int count);
        void PutFileChunk(Guid id, byte[] buffer, long pos);
    }

    public interface IEventsApi
    {
        void SubscribeChanges(List<DRule> rules);
        List<Tuple<Guid, DChangesetData[]>> GetMissedChanges();
        void AcceptChange(Guid changesetId, Guid ruleId);
    }

    public interface IServerCommandApi
    {
        void RegisterCommandHandler(string processorName, string interfaceName);
        void SendCommandResult(Guid requestId, string result, string error);
    }

    public interface IServerCallback
    {
        void NotifyChangeset(DChangeset changeset);
        void NotifyDMetadataChangeset(DMetadataChangeset changeset);
    }

    public interface IEventsCallback
    {
        void NotifyChange(Guid ruleId, DChangesetData change);
    }

    public interface IServerCommandCallback
    {
        void InvokeCommand(Guid requestId, string interfaceName, string methodName, JsonElement[] arguments);
    }

    /// <summary>
    /// A call the server pushes to a session: the callback method's name and its JSON arguments.
    /// </summary>
    public class Push
    {
        public string Method { get; set; }
        public JsonElement[] Args { get; set; }

        /// <summary>
        /// Calls method on target with the JSON arguments; throws what the method threw.
        /// </summary>
        public static object Invoke(object target, MethodInfo method, JsonElement[] args) =>
            method.Invoke(target, BindingFlags.DoNotWrapExceptions, null,
                method.GetParameters().Select((p, i) => args[i].Deserialize(p.ParameterType)).ToArray(), null);
    }
}

namespace Ascon.Pilot.Server.Api
{
    public interface IConnectionLostListener
    {
        void ConnectionLost(Exception ex = null);
    }

    public class PilotServerOfflineException : Exception { }

    public class ConnectionCredentials
    {
        private string _server;

        public string Username { get; private set; }
        public string ProtectedPassword { get; private set; }
        public string DatabaseName { get; private set; }
        public bool UseWindowsAuth => false;

        /// <summary>
        /// Splits http://host:port/database into the connection string and the database name.
        /// </summary>
        public static ConnectionCredentials GetConnectionCredentials(ConnectionParams connectionParams)
        {
            var uri = new Uri(connectionParams.Server);
            return new ConnectionCredentials
            {
                _server = uri.GetLeftPart(UriPartial.Authority) + "/",
                DatabaseName = uri.AbsolutePath.Trim('/'),
                Username = connectionParams.UserName,
                ProtectedPassword = connectionParams.PasswordText
            };
        }

        public string GetConnectionString() => _server;

        public IWebProxy GetConnectionProxy() => null;
    }

    /// <summary>
    /// Forwards every call of an API interface to the server.
    /// </summary>
    public class RemoteApi : DispatchProxy
    {
        internal HttpPilotClient Client;

        protected override object Invoke(MethodInfo method, object[] args) => Client.Call(method.Name, method.ReturnType, args);
    }

    /// <summary>
    /// One session on the server from Connect on; a background thread polls the calls the server
    /// pushes and runs them on the callbacks given to the Get*Api methods.
    /// </summary>
    public class HttpPilotClient : IDisposable
    {
        private readonly string _url;
        private readonly HttpClient _http;
        private readonly Dictionary<Type, object> _callbacks = new Dictionary<Type, object>();
        private Guid _session;
        private IConnectionLostListener _connectionLostListener;
        private Thread _polling;
        private volatile bool _stopped;

        public HttpPilotClient(string url, IWebProxy proxy = null)
        {
            _url = url;
            _http = new HttpClient(new HttpClientHandler { Proxy = proxy, UseProxy = proxy != null });
        }

        public void SetConnectionLostListener(IConnectionLostListener listener) => _connectionLostListener = listener;

        public void Connect(bool _)
        {
            var session = Guid.NewGuid();
            Call(session, "Connect", typeof(void), new object[0]);
            _session = session;
            _stopped = false;
            if (_polling == null || !_polling.IsAlive)
            {
                _polling = new Thread(Poll) { IsBackground = true };
                _polling.Start();
            }
        }

        public void Disconnect()
        {
            _stopped = true;
            try
            {
                Call("Disconnect", typeof(void), new object[0]);
            }
            catch (Exception) { }
        }

        public void Dispose() => Disconnect();

        public IAuthenticationApi GetAuthenticationApi() => Api<IAuthenticationApi>();

        public IServerApi GetServerApi(IServerCallback callback) => Api<IServerApi>(typeof(IServerCallback), callback);

        public IFileArchiveApi GetFileArchiveApi() => Api<IFileArchiveApi>();

        public IEventsApi GetEventsApi(IEventsCallback callback) => Api<IEventsApi>(typeof(IEventsCallback), callback);

        public IServerCommandApi GetServerCommandApi(IServerCommandCallback callback) =>
            Api<IServerCommandApi>(typeof(IServerCommandCallback), callback);

        private T Api<T>(Type callbackType = null, object callback = null)
        {
            if (callback != null)
                lock (_callbacks)
                    _callbacks[callbackType] = callback;
            var api = DispatchProxy.Create<T, RemoteApi>();
            ((RemoteApi)(object)api).Client = this;
            return api;
        }

        internal object Call(string method, Type returnType, object[] args) => Call(_session, method, returnType, args);

        private object Call(Guid session, string method, Type returnType, object[] args)
        {
            HttpResponseMessage response;
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, $"{_url}api/{session}/{method}")
                {
                    Content = new StringContent(JsonSerializer.Serialize(args))
                };
                response = _http.Send(request);
            }
            catch (HttpRequestException e)
            {
                throw new TransportException(e.Message, e);
            }
            var body = new StreamReader(response.Content.ReadAsStream()).ReadToEnd();
            if (!response.IsSuccessStatusCode)
                throw new PilotException(JsonSerializer.Deserialize<string>(body));
            return returnType == typeof(void) ? null : JsonSerializer.Deserialize(body, returnType);
        }

        private void Poll()
        {
            while (!_stopped)
            {
                var pushes = new Push[0];
                try
                {
                    pushes = (Push[])Call("Poll", typeof(Push[]), new object[0]);
                }
                catch (Exception e)
                {
                    if (!_stopped)
                        Run(() => _connectionLostListener?.ConnectionLost(e));
                }
                foreach (var push in pushes)
                    Run(() => Dispatch(push));
                if (pushes.Length == 0)
                    Thread.Sleep(50);
            }
        }

        private void Dispatch(Push push)
        {
            KeyValuePair<Type, object>[] callbacks;
            lock (_callbacks)
                callbacks = _callbacks.ToArray();
            var callback = callbacks.First(x => x.Key.GetMethod(push.Method) != null);
            Push.Invoke(callback.Value, callback.Key.GetMethod(push.Method), push.Args);
        }

        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }
        }
    }
}
