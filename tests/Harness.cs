/*
 * Shared test plumbing. SavedFiles takes a copy of the connector's settings and journal files once
 * for the "files" collection and restores them afterwards. Listener starts a DocumentServer on a
 * free loopback port and builds clients with connection settings, an operation-manager factory and
 * a converter. Tests call Connect, then SetMode and Add, and poll with WaitFor or WaitForIfc;
 * Dispose closes every client and factory before the server. Test parallelization is off for the
 * whole assembly, since the tests share those files, the static Folder id and the logger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ascon.Pilot.BimConverters.Core;
using PilotException = Ascon.Pilot.Common.PilotException;
using Ascon.Pilot.Common.Connection;
using Ascon.Pilot.DataClasses;
using PilotFilesListener;
using PilotFilesListener.Operations;
using PilotFilesListener.Settings;
using PilotRengaListener;
using StandIns;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Keeps settings.xml and journal.dbp as the tests found them.
    /// </summary>
    public sealed class SavedFiles : IDisposable
    {
        /// <summary>
        /// Path to original bytes; null marks a file that did not exist, so Dispose deletes it
        /// instead of rewriting it.
        /// </summary>
        private readonly Dictionary<string, byte[]> _saved = new Dictionary<string, byte[]>();

        public SavedFiles()
        {
            // The folder is created up front so that writing the files, including Dispose's
            // WriteAllBytes, does not fail for lack of a directory.
            Directory.CreateDirectory(SpecialDirectoryProvider.RevitConnectorFolderPath);
            foreach (var path in new[] { SpecialDirectoryProvider.RevitConnectorSettingsFilename, SpecialDirectoryProvider.LogOperationsDatabaseFilename })
                _saved[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public void Dispose()
        {
            foreach (var saved in _saved)
                if (saved.Value == null)
                    File.Delete(saved.Key);
                else
                    File.WriteAllBytes(saved.Key, saved.Value);
        }
    }

    /// <summary>
    /// xUnit creates one SavedFiles for every class marked [Collection("files")] before the first
    /// test and disposes it after the last.
    /// </summary>
    [CollectionDefinition("files")]
    public class FilesCollection : ICollectionFixture<SavedFiles> { }

    /// <summary>
    /// A stand-in server and the listeners built as Program.Main builds them.
    /// </summary>
    public sealed class Listener : IDisposable
    {
        public const string PROCESSOR = "RNP to IFC converter";
        /// <summary>
        /// Static, so every Listener in a run adds its files under the same parent id, each on its
        /// own server.
        /// </summary>
        public static readonly Guid Folder = Guid.NewGuid();
        public readonly DocumentServer Server;
        public readonly string Url;
        private readonly List<IDisposable> _disposables = new List<IDisposable>();

        public Listener(bool start = true)
        {
            // Binding port 0 lets the OS pick a free port; the socket is stopped so the
            // DocumentServer can bind that port itself.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndpoint).Port}/";
            socket.Stop();
            Server = new DocumentServer(Url, "demo", "admin", "secret");
            if (start)
                Server.Start();
        }

        /// <summary>
        /// The default database and password match the ones the server was built with. The two
        /// rules cover creation and update of .rnp files.
        /// </summary>
        public Settings Settings(string database = "demo", string password = "secret") => new Settings
        {
            ConnectionParams = new ConnectionParams { Server = Url + database, UserName = "admin", PasswordText = password },
            Rules = new[]
            {
                new DRule { Id = new Guid("{EFEDF942-C61A-40C0-AACD-038067300569}"), ChangeType = ChangeType.Create, FileExtension = ".rnp" },
                new DRule { Id = new Guid("{444B216E-507E-4E7A-8B22-CE337A390F4D}"), ChangeType = ChangeType.Update, FileExtension = ".rnp" }
            },
            ChunkSize = 1024 * 1024
        };

        public Client NewClient(IConverterToIFC converter = null)
        {
            var factory = new OperationManagerFactory();
            // A null converter means RengaConverter. The client and factory are recorded so that
            // Dispose closes them.
            var client = new Client(Logger.Instance, converter ?? new RengaConverter(), factory);
            _disposables.Add(client);
            _disposables.Add(factory);
            return client;
        }

        /// <summary>
        /// A client whose StartListen met the licence refusal, then Connected().
        /// </summary>
        public Client Connect(IConverterToIFC converter = null)
        {
            var client = NewClient(converter);
            // Assert.Throws fails the test if StartListen does not throw, and returns the
            // exception for the message check.
            var refusal = Assert.Throws<PilotException>(() => client.StartListen(Settings()));
            Assert.Contains("licence", refusal.Message);
            client.Connected();
            return client;
        }

        /// <summary>
        /// Writes the serialized CommonSettings into the "bim_common_settings" attribute that J3
        /// finds absent until this is called.
        /// </summary>
        public void SetMode(SourceFilesProcessingType mode) => Server.SetAttribute(BimGlobalSettings.SettingsObjectId, "bim_common_settings",
            new PilotFilesListener.Settings.SettingsSerializer().Serialize(new CommonSettings { SourceFilesProcessingType = mode }));

        public Guid Add(string name, int size, Dictionary<string, DValue> attributes = null) =>
            Server.AddFile(Folder, name, Enumerable.Range(0, size).Select(x => (byte)x).ToArray(), 7, attributes);

        /// <summary>
        /// The IFC object the source's IFC_SOURCE relation points to, once the change is accepted.
        /// </summary>
        public DObject WaitForIfc(Guid sourceId)
        {
            // Both conditions are needed: a relation alone can appear before the server has
            // accepted the whole change. Single throws unless exactly one IFC_SOURCE relation
            // exists.
            WaitFor(() => Server.GetObject(sourceId).Relations.Any() && Server.PendingChanges == 0);
            return Server.GetObject(Server.GetObject(sourceId).Relations.Single(x => x.Name == "IFC_SOURCE").TargetId);
        }

        /// <summary>
        /// Decodes the only file of the current snapshot as UTF-8; Single throws if there are none
        /// or several.
        /// </summary>
        public string Body(DObject obj) => System.Text.Encoding.UTF8.GetString(Server.ReadFile(obj.ActualFileSnapshot.Files.Single()));

        public static ServerOperation[] Journal(Guid objectId)
        {
            // Reads up to 1000 recent operations from the connector's journal file and keeps those
            // whose IfcObjectId matches.
            using (var reader = new LogDatabaseReader(SpecialDirectoryProvider.LogOperationsDatabaseFilename))
                return reader.GetRecentOperations(1000, 0).Where(x => x.IfcObjectId == objectId).ToArray();
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            // The condition is checked before the time limit, so it is polled every 50 ms until it
            // holds. Once the elapsed time reaches the limit (20 s by default), the test fails
            // with "timed out".
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(seconds), "timed out");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            // Clients and factories are closed in the order they were created, all before the
            // server stops.
            foreach (var disposable in _disposables)
                disposable.Dispose();
            Server.Dispose();
        }
    }
}
