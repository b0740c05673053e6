// Stand-in for the document server: one in-memory database served over HTTP with JSON to the
// stand-in client library in stubs/ClientApi. Login checks the database, login and password and
// then always refuses the licence: no licence is served here. The public methods play the other
// parties: a person who adds files and a client that calls remote commands.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ascon.Pilot.Common;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using Ascon.Pilot.Server.Api.Contracts;

namespace StandIns
{
    public class DocumentServer : IDisposable
    {
        private readonly object _lock = new object();
        private readonly string _prefix, _database, _login, _password;
        private readonly List<DPerson> _people;
        private readonly Dictionary<Guid, Session> _sessions = new Dictionary<Guid, Session>();
        private readonly Dictionary<Guid, DObject> _objects = new Dictionary<Guid, DObject>();
        private readonly MemoryStream _archive = new MemoryStream();
        private readonly Dictionary<Guid, long> _positions = new Dictionary<Guid, long>();
        private readonly Dictionary<Guid, MemoryStream> _uploads = new Dictionary<Guid, MemoryStream>();
        private readonly Dictionary<Guid, DRule> _rules = new Dictionary<Guid, DRule>();
        private readonly List<Tuple<Guid, DChangesetData>> _pending = new List<Tuple<Guid, DChangesetData>>();
        private readonly Dictionary<string, Session> _handlers = new Dictionary<string, Session>();
        private readonly ConcurrentDictionary<Guid, TaskCompletionSource<string>> _calls = new ConcurrentDictionary<Guid, TaskCompletionSource<string>>();
        private readonly DMetadata _metadata = new DMetadata
        {
            Version = 1,
            Types = { new DType { Id = 1, Name = "bim_settings" }, new DType { Id = 2, Name = Modifier.PROJECT_FILE_TYPE } }
        };
        private HttpListener _listener;

        public static void Main(string[] args)
        {
            new DocumentServer(args[0], args[1], args[2], args[3]).Start();
            Console.WriteLine($"Serving database {args[1]} on {args[0]}");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <param name="prefix">The listen prefix, such as http://127.0.0.1:5545/.</param>
        public DocumentServer(string prefix, string database, string login, string password)
        {
            _prefix = prefix;
            _database = database;
            _login = login;
            _password = password;
            _people = new List<DPerson> { new DPerson { Id = 1, Login = login } };
        }

        public int LicenceRefusals { get; private set; }

        public int SessionCount
        {
            get { lock (_lock) return _sessions.Count; }
        }

        public int PendingChanges
        {
            get { lock (_lock) return _pending.Count; }
        }

        public void Start()
        {
            var listener = _listener = new HttpListener();
            listener.Prefixes.Add(_prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Task.Run(() => Handle(context));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() => _listener?.Close();

        public void Dispose() => Stop();

        /// <summary>
        /// A person adds a file: a project-file object under the parent, titled with the file name
        /// unless the attributes give another title.
        /// </summary>
        public Guid AddFile(Guid parentId, string name, byte[] content, int creatorId, Dictionary<string, DValue> attributes = null)
        {
            var obj = new DObject { Id = Guid.NewGuid(), ParentId = parentId, CreatorId = creatorId };
            obj.Attributes[Modifier.TITLE_ATTRIBUTE] = name;
            foreach (var attribute in attributes ?? obj.Attributes)
                obj.Attributes[attribute.Key] = attribute.Value;
            lock (_lock)
                obj.TypeId = _metadata.Types.First(x => x.Name == Modifier.PROJECT_FILE_TYPE).Id;
            Apply(null, obj, name, content);
            return obj.Id;
        }

        /// <summary>
        /// A person adds a new version of the object's file.
        /// </summary>
        public void AddVersion(Guid objectId, byte[] content)
        {
            var obj = GetObject(objectId);
            Apply(obj, Copy(obj), obj.ActualFileSnapshot.Files[0].Name, content);
        }

        public void SetAttribute(Guid objectId, string name, DValue value) => Edit(objectId, x => x.Attributes[name] = value);

        public void Delete(Guid objectId) => Edit(objectId, x => x.State = DState.Deleted);

        /// <summary>
        /// Gives the named type a new id, raises the metadata version and tells every session.
        /// </summary>
        public void ChangeMetadata(string typeName, int typeId)
        {
            lock (_lock)
            {
                _metadata.Types.RemoveAll(x => x.Name == typeName);
                _metadata.Types.Add(new DType { Id = typeId, Name = typeName });
                _metadata.Version++;
                foreach (var session in _sessions.Values)
                    session.Push(nameof(IServerCallback.NotifyDMetadataChangeset), new DMetadataChangeset { Version = _metadata.Version });
            }
        }

        /// <summary>
        /// Calls a remote command as a client would and returns its result as JSON.
        /// </summary>
        public string CallRemoteCommand(string processorName, string interfaceName, string method, params object[] args)
        {
            Session session;
            lock (_lock)
                if (!_handlers.TryGetValue(processorName + "/" + interfaceName, out session))
                    throw new PilotException($"No processor {processorName} answers {interfaceName}");
            var requestId = Guid.NewGuid();
            var call = _calls[requestId] = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            session.Push(nameof(IServerCommandCallback.InvokeCommand), requestId, interfaceName, method,
                args.Select(x => JsonSerializer.SerializeToElement(x)).ToArray());
            if (!call.Task.Wait(TimeSpan.FromSeconds(30)))
                throw new TimeoutException(method);
            return call.Task.GetAwaiter().GetResult();
        }

        public DObject GetObject(Guid id)
        {
            lock (_lock)
                return _objects.TryGetValue(id, out var obj) ? obj : null;
        }

        public DObject[] Objects()
        {
            lock (_lock)
                return _objects.Values.ToArray();
        }

        public byte[] ReadFile(DFile file)
        {
            lock (_lock)
                return _archive.GetBuffer().AsSpan((int)_positions[file.Id], (int)file.Size).ToArray();
        }

        private void Edit(Guid objectId, Action<DObject> edit)
        {
            var stored = GetObject(objectId);
            var obj = Copy(stored);
            edit(obj);
            Apply(stored, obj, null, null);
        }

        /// <summary>
        /// Applies a person's change; content, when given, becomes the object's new file.
        /// </summary>
        private void Apply(DObject old, DObject obj, string fileName, byte[] content)
        {
            if (content != null)
            {
                var file = new DFile { Id = Guid.NewGuid(), Name = fileName, Size = content.Length, CreatorId = obj.CreatorId };
                obj.ActualFileSnapshot = new DFilesSnapshot { Files = { file }, CreatorId = obj.CreatorId };
                lock (_lock)
                    Archive(file.Id, content);
            }
            Change(new DChangesetData { Identity = Guid.NewGuid(), Changes = { new DChange(old, obj) } });
        }

        private static T Copy<T>(T obj) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(obj));

        private void Archive(Guid fileId, byte[] content)
        {
            _positions[fileId] = _archive.Length;
            _archive.Seek(0, SeekOrigin.End);
            _archive.Write(content, 0, content.Length);
        }

        /// <summary>
        /// Applies each change, then tells every session what changed, and each rule's subscribers
        /// the changes that match it. A match stays pending until it is accepted.
        /// </summary>
        private void Change(DChangesetData data)
        {
            lock (_lock)
            {
                var newFiles = data.Changes.SelectMany(x => x.New.ActualFileSnapshot.Files).Where(x => !_positions.ContainsKey(x.Id)).ToList();
                var missing = newFiles.FirstOrDefault(x => !_uploads.ContainsKey(x.Id));
                if (missing != null)
                    throw new PilotException($"The body of file {missing.Name} is not in the archive");
                foreach (var file in newFiles)
                    Archive(file.Id, _uploads[file.Id].ToArray());

                var matches = _rules.Values.ToDictionary(x => x, x => new List<DChange>());
                foreach (var change in data.Changes)
                {
                    _objects.TryGetValue(change.New.Id, out var stored);
                    _objects[change.New.Id] = change.New;
                    foreach (var match in matches.Where(x => Matches(x.Key, stored, change.New)))
                        match.Value.Add(change);
                }

                foreach (var session in _sessions.Values)
                    session.Push(nameof(IServerCallback.NotifyChangeset), new DChangeset { Changed = data.Changes.Select(x => x.New.Id).ToList() });
                foreach (var match in matches.Where(x => x.Value.Any()))
                {
                    var matched = new DChangesetData { Identity = data.Identity, Changes = match.Value };
                    _pending.Add(Tuple.Create(match.Key.Id, matched));
                    foreach (var session in _sessions.Values.Where(x => x.Rules.Contains(match.Key.Id)))
                        session.Push(nameof(IEventsCallback.NotifyChange), match.Key.Id, matched);
                }
            }
        }

        /// <summary>
        /// Create matches a new object, Update an object with a new file snapshot; either needs a
        /// file ending with the rule's extension, in any case.
        /// </summary>
        private static bool Matches(DRule rule, DObject stored, DObject obj)
        {
            var files = obj.ActualFileSnapshot.Files;
            var matchesType = rule.ChangeType == ChangeType.Create
                ? stored == null
                : stored != null && !stored.ActualFileSnapshot.Files.Select(x => x.Id).SequenceEqual(files.Select(x => x.Id));
            return matchesType && files.Any(x => x.Name.EndsWith(rule.FileExtension, StringComparison.OrdinalIgnoreCase));
        }

        private void Handle(HttpListenerContext context)
        {
            object result;
            try
            {
                var path = context.Request.Url.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
                var sessionId = Guid.Parse(path[1]);
                Session session;
                lock (_lock)
                {
                    if (path[2] == "Connect")
                        _sessions[sessionId] = new Session(this);
                    if (!_sessions.TryGetValue(sessionId, out session))
                        throw new PilotException("The session has ended");
                }
                var args = JsonSerializer.Deserialize<JsonElement[]>(context.Request.InputStream);
                result = Push.Invoke(session, typeof(Session).GetMethod(path[2]), args);
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                result = e.Message;
            }
            try
            {
                JsonSerializer.Serialize(context.Response.OutputStream, result);
                context.Response.Close();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// One client connection; its public methods are what the client may call.
        /// </summary>
        private class Session : IAuthenticationApi, IServerApi, IFileArchiveApi, IEventsApi, IServerCommandApi
        {
            private readonly DocumentServer _server;
            private readonly ConcurrentQueue<Push> _pushes = new ConcurrentQueue<Push>();

            public Session(DocumentServer server)
            {
                _server = server;
            }

            public HashSet<Guid> Rules { get; } = new HashSet<Guid>();

            public void Push(string method, params object[] args) =>
                _pushes.Enqueue(new Push { Method = method, Args = args.Select(x => JsonSerializer.SerializeToElement(x)).ToArray() });

            public void Connect() { }

            public Push[] Poll()
            {
                var pushes = new List<Push>();
                while (_pushes.TryDequeue(out var push))
                    pushes.Add(push);
                return pushes.ToArray();
            }

            public void Disconnect()
            {
                lock (_server._lock)
                {
                    foreach (var handler in _server._handlers.Where(x => x.Value == this).ToList())
                        _server._handlers.Remove(handler.Key);
                    _server._sessions.Remove(_server._sessions.First(x => x.Value == this).Key);
                }
            }

            public void Login(string databaseName, string login, string protectedPassword, bool useWindowsAuth, int licenseCode)
            {
                if (databaseName != _server._database)
                    throw new PilotException($"Database '{databaseName}' not found");
                if (login != _server._login || protectedPassword != _server._password)
                    throw new PilotException("Invalid login or password");
                lock (_server._lock)
                    _server.LicenceRefusals++;
                throw new PilotException($"No licence with code {licenseCode} is available on this server");
            }

            public void OpenDatabase() { }

            public IEnumerable<DPerson> LoadPeople() => _server._people;

            public IEnumerable<DObject> GetObjects(Guid[] ids) => ids.Select(_server.GetObject).Where(x => x != null).ToList();

            public DMetadata GetMetadata(long localVersion)
            {
                lock (_server._lock)
                    return Copy(_server._metadata);
            }

            public void Change(DChangesetData changeset) => _server.Change(changeset);

            public long GetFilePosition(Guid id)
            {
                lock (_server._lock)
                    return _server._positions[id];
            }

            public byte[] GetFileChunk(Guid id, long pos, int count)
            {
                lock (_server._lock)
                    return _server._archive.GetBuffer().AsSpan((int)pos, count).ToArray();
            }

            public void PutFileChunk(Guid id, byte[] buffer, long pos)
            {
                lock (_server._lock)
                {
                    if (!_server._uploads.TryGetValue(id, out var upload))
                        _server._uploads[id] = upload = new MemoryStream();
                    upload.Position = pos;
                    upload.Write(buffer, 0, buffer.Length);
                }
            }

            public void SubscribeChanges(List<DRule> rules)
            {
                lock (_server._lock)
                    foreach (var rule in rules)
                    {
                        _server._rules[rule.Id] = rule;
                        Rules.Add(rule.Id);
                    }
            }

            public List<Tuple<Guid, DChangesetData[]>> GetMissedChanges()
            {
                lock (_server._lock)
                    return _server._pending.Where(x => Rules.Contains(x.Item1)).GroupBy(x => x.Item1)
                        .Select(x => Tuple.Create(x.Key, x.Select(y => y.Item2).ToArray())).ToList();
            }

            public void AcceptChange(Guid changesetId, Guid ruleId)
            {
                lock (_server._lock)
                    _server._pending.RemoveAll(x => x.Item1 == ruleId && x.Item2.Identity == changesetId);
            }

            public void RegisterCommandHandler(string processorName, string interfaceName)
            {
                lock (_server._lock)
                    _server._handlers[processorName + "/" + interfaceName] = this;
            }

            public void SendCommandResult(Guid requestId, string result, string error)
            {
                if (!_server._calls.TryRemove(requestId, out var call))
                    return;
                if (error != null)
                    call.SetException(new PilotException(error));
                else
                    call.SetResult(result);
            }
        }
    }
}
