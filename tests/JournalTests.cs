/*
 * Tests the operation journal directly and through the remote commands the listener registers.
 * Direct tests open LogDatabaseAdapter on a private temporary .dbp file, which Dispose deletes.
 * They drive LogOperationsManager and OperationBuilder, and reopen the file to see how a new run
 * reads earlier rows. Remote tests go through Listener, calling ICadFarmOperationManager and
 * IFileOperationManager commands by name; list results arrive as JSON. GatedConverter holds a
 * conversion in the Converting state so it can be cancelled midway. A settings-reader test and a
 * connection-loss test complete the class.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.Transport;
using PilotFilesListener.Operations;
using PilotFilesListener.Settings;
using PilotRengaListener;
using Xunit;

namespace Tests
{
    [Collection("files")]
    public class JournalTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own journal file and leaves
        /// the connector's journal alone.
        /// </summary>
        private readonly string _journal = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dbp");

        public void Dispose() => File.Delete(_journal);

        /// <summary>
        /// Calls the command under the name it is registered as, "GetResentServerOperations", with
        /// a limit and an offset, and deserializes the JSON array it returns.
        /// </summary>
        private ServerOperation[] Remote(Listener listener, int limit, int offset) => JsonSerializer.Deserialize<ServerOperation[]>(
            listener.Server.CallRemoteCommand(Listener.PROCESSOR, nameof(ICadFarmOperationManager), "GetResentServerOperations", limit, offset));

        private void Remote(Listener listener, string method, Guid id, string interfaceName = nameof(ICadFarmOperationManager)) =>
            listener.Server.CallRemoteCommand(Listener.PROCESSOR, interfaceName, method, id);

        /// <summary>
        /// Holds each conversion until the test lets it go.
        /// </summary>
        private class GatedConverter : IConverterToIFC
        {
            /// <summary>
            /// Entered reports that a conversion has begun, and Gate blocks it until set. Both are
            /// manual-reset events, so a test must Reset them before the next conversion.
            /// </summary>
            public readonly ManualResetEventSlim Entered = new ManualResetEventSlim(), Gate = new ManualResetEventSlim();
            /// <summary>
            /// Takes its name from RengaConverter, so the gated converter presents the same name as
            /// the default one.
            /// </summary>
            public string Name => new RengaConverter().Name;

            public string Convert(string path)
            {
                Entered.Set();
                Gate.Wait();
                return new RengaConverter().Convert(path);
            }
        }

        [Fact]
        public void J9_JournalKeepsStatusProgressAndErrorAndCancelsWhatAnEarlierRunLeftUnfinished()
        {
            Guid unfinished, failed;
            using (var adapter = new LogDatabaseAdapter(_journal))
            {
                var manager = new LogOperationsManager(adapter);
                // Creates an operation and leaves it midway, at DirectoryCreating with progress
                // 40, as an interrupted run would.
                unfinished = manager.CreateOperation(7, "a.rnp", Guid.NewGuid()).ChangeProgress(ServerOperationStatus.DirectoryCreating, 40).GetOperationId();
                failed = manager.CreateOperation(7, "b.rnp", Guid.NewGuid()).SetErrorStatus(new Exception("boom")).GetOperationId();
                Assert.Equal((ServerOperationStatus.DirectoryCreating, 40), (manager.GetOperation(unfinished).Status, manager.GetOperation(unfinished).ProgressValue));
            }
            // Reopening the same file is a new run. The unfinished row now reads Cancelled but
            // keeps its progress of 40, while the failed row keeps Error and its message.
            using (var adapter = new LogDatabaseAdapter(_journal))
            {
                var manager = new LogOperationsManager(adapter);
                Assert.Equal((ServerOperationStatus.Cancelled, 40), (manager.GetOperation(unfinished).Status, manager.GetOperation(unfinished).ProgressValue));
                Assert.Equal((ServerOperationStatus.Error, "boom"), (manager.GetOperation(failed).Status, manager.GetOperation(failed).Error));
            }
            using (var factory = new OperationManagerFactory())
            {
                // Two managers from one factory see the same row, so they share one store.
                var running = factory.CreateOperationsManager().CreateOperation(7, "c.rnp", Guid.NewGuid()).ChangeStatus(ServerOperationStatus.Converting).GetOperationId();
                Assert.Equal(ServerOperationStatus.Converting, factory.CreateOperationsManager().GetOperation(running).Status);
            }
        }

        [Fact]
        public void JournalRulesEmptyStatusListCancelOfFinishedOperationAndPaging()
        {
            using (var adapter = new LogDatabaseAdapter(_journal))
            {
                var manager = new LogOperationsManager(adapter);
                // An empty status list yields no operations rather than all of them.
                Assert.Empty(adapter.GetReader().GetOperationsByStatus(new ServerOperationStatus[0]));
                var ids = Enumerable.Range(0, 3).Select(x =>
                {
                    // The 5 ms pause keeps the creation times apart, so the newest-first order
                    // below is fixed.
                    Thread.Sleep(5);
                    return manager.CreateOperation(7, x + ".rnp", Guid.NewGuid()).ChangeStatus(ServerOperationStatus.Converting).GetOperationId();
                }).ToArray();
                // Newest first: a limit of 2 gives ids[2] and ids[1]; limit 2 with offset 2 gives
                // only ids[0].
                Assert.Equal(new[] { ids[2], ids[1] }, manager.GetRecentServerOperations(2).Select(x => x.Id));
                Assert.Equal(new[] { ids[0] }, manager.GetRecentServerOperations(2, 2).Select(x => x.Id));

                // Completes ids[0] through a builder wrapped around the stored operation, outside
                // the manager.
                new OperationBuilder(manager.GetOperation(ids[0]), adapter.GetWriter(), adapter.GetReader()).ChangeStatus(ServerOperationStatus.Completed);
                // Cancelling a completed operation leaves it Completed; cancelling a converting
                // one only sets the request flag.
                manager.RequestCancelOperation(ids[0]);
                manager.RequestCancelOperation(ids[1]);
                Assert.Equal(ServerOperationStatus.Completed, manager.GetOperation(ids[0]).Status);
                Assert.True(manager.IsOperationCancellationRequested(ids[1]));

                var downloading = manager.CreateOperation(7, "d.rnp", Guid.NewGuid()).ChangeStatus(ServerOperationStatus.Downloading);
                // A cancel request made while downloading survives later progress and status
                // changes. Only an explicit ChangeStatus(Cancelled) turns the status to Cancelled.
                manager.RequestCancelOperation(downloading.GetOperationId());
                downloading.ChangeProgress(ServerOperationStatus.DirectoryCreating, 50).ChangeStatus(ServerOperationStatus.Converting);
                Assert.True(manager.IsOperationCancellationRequested(downloading.GetOperationId()));
                Assert.Equal(ServerOperationStatus.Cancelled, manager.GetOperation(downloading.ChangeStatus(ServerOperationStatus.Cancelled).GetOperationId()).Status);
            }
        }

        [Fact]
        public void J10_RecentOperationsNewestFirstAndCancelDuringConversion()
        {
            using (var listener = new Listener())
            {
                var converter = new GatedConverter();
                listener.Connect(converter);
                listener.SetMode(SourceFilesProcessingType.Auto);
                // The gate is open, so the first file converts without stopping.
                converter.Gate.Set();
                var first = listener.Add("first.rnp", 10);
                listener.WaitForIfc(first);
                // Both events are reset so the second conversion blocks at the gate, and Entered
                // now signals only that one.
                converter.Gate.Reset();
                converter.Entered.Reset();
                var second = listener.Add("second.rnp", 10);
                // Waits up to 10000 ms for the second conversion to reach the converter, so the
                // journal shows it as Converting.
                converter.Entered.Wait(10000);

                var recent = Remote(listener, 2, 0);
                Assert.Equal(new[] { (second, ServerOperationStatus.Converting), (first, ServerOperationStatus.Completed) }, recent.Select(x => (x.IfcObjectId, x.Status)));
                // Limit 1 with offset 1 skips the newest operation and returns the first file's.
                Assert.Equal(first, Remote(listener, 1, 1).Single().IfcObjectId);
                // Cancelling the completed first operation changes nothing. Cancelling the second
                // while it is held takes effect once the gate opens below.
                Remote(listener, "RequestCancelProcessing", recent[1].Id);
                Remote(listener, "RequestCancelProcessing", recent[0].Id);
                converter.Gate.Set();
                Listener.WaitFor(() => listener.Server.PendingChanges == 0);
                Assert.Equal(new[] { ServerOperationStatus.Cancelled, ServerOperationStatus.Completed }, Remote(listener, 2, 0).Select(x => x.Status));
                // The cancelled conversion left no relation and no IFC: the folder holds only
                // first, its IFC and second.
                Assert.Empty(listener.Server.GetObject(second).Relations);
                Assert.Equal(3, listener.Server.Objects().Count(x => x.ParentId == Listener.Folder));
            }
        }

        [Fact]
        public void J10_RepeatGivesANewVersionWhileTheIfcLivesAndANewIfcOnceItIsDeleted()
        {
            using (var listener = new Listener())
            {
                listener.Connect();
                listener.SetMode(SourceFilesProcessingType.Auto);
                var source = listener.Add("house.rnp", 10);
                var ifc = listener.WaitForIfc(source);

                // The only journal entry is the first conversion; repeating it must add a file
                // version to the existing IFC.
                Remote(listener, "RequestRepeatProcessing", Remote(listener, 1, 0).Single().Id);
                // A new file id in the IFC's current snapshot shows a new version of the same
                // object; the single relation confirms no second IFC.
                Listener.WaitFor(() => listener.Server.GetObject(ifc.Id).ActualFileSnapshot.Files.Single().Id != ifc.ActualFileSnapshot.Files.Single().Id);
                Assert.Single(listener.Server.GetObject(source).Relations);

                listener.Server.Delete(ifc.Id);
                // With the IFC deleted, Process on the source makes a new IFC object. This adds a
                // second relation alongside the one to the deleted object.
                Remote(listener, "Process", source, nameof(IFileOperationManager));
                Listener.WaitFor(() => listener.Server.GetObject(source).Relations.Count == 2);
                // The new object is taken as the second relation in the list.
                var created = listener.Server.GetObject(listener.Server.GetObject(source).Relations[1].TargetId);
                Assert.Equal("house.ifc", created.ActualFileSnapshot.Files.Single().Name);
            }
        }

        [Fact]
        public void J12_SettingsReaderSavesTheBuiltInRulesAndReadsThemBack()
        {
            File.Delete(PilotFilesListener.SpecialDirectoryProvider.RevitConnectorSettingsFilename);
            // With no settings file, Read gives null.
            Assert.Null(SettingsReader.Read());
            SettingsReader.Save(new Settings { ChunkSize = 5 });
            // What is read back is the built-in 1 MiB chunk size and the create and update rules
            // for .rvt, not the ChunkSize of 5 passed to Save.
            var settings = SettingsReader.Read();
            Assert.Equal(1024 * 1024, settings.ChunkSize);
            Assert.Equal(new[] { (Ascon.Pilot.DataClasses.ChangeType.Create, ".rvt"), (Ascon.Pilot.DataClasses.ChangeType.Update, ".rvt") },
                settings.Rules.Select(x => (x.ChangeType, x.FileExtension)));
        }

        [Fact]
        public void J13_ConnectionLossIsNoticedRetriedAndMeetsTheLicenceRefusalAgain()
        {
            using (var listener = new Listener())
            {
                var client = listener.Connect();
                var failures = 0;
                // Counts only disconnects caused by TransportException. Interlocked is used
                // because the handler may run on a thread other than the test's.
                client.ConnectionStateChanged += (sender, e) =>
                {
                    if (e.DisconnectException is TransportException)
                        Interlocked.Increment(ref failures);
                };
                // Stopping the server breaks the connection. After the restart the client
                // reconnects and meets the licence refusal a second time; the first was in
                // Connect.
                listener.Server.Stop();
                Listener.WaitFor(() => failures == 1);
                listener.Server.Start();
                Listener.WaitFor(() => listener.Server.LicenceRefusals == 2);
                // Exactly one transport failure: the reconnect and its refusal do not count as
                // another.
                Assert.Equal(1, failures);
            }
        }
    }
}
