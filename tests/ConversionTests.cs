/*
 * End-to-end conversion scenarios, run against a Listener that holds a DocumentServer and the
 * clients connected to it. Each test connects and, where needed, switches the processing mode
 * through the global settings object. It adds .rnp files, then polls until the source gains an IFC
 * relation and the server has no pending changes. It then checks the IFC object's place,
 * attributes and creators, the text written into its file, and the operation journal. The class
 * belongs to the "files" collection, so the SavedFiles fixture puts the connector's settings and
 * journal files back afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.DataClasses;
using log4net.Appender;
using PilotFilesListener;
using Xunit;

namespace Tests
{
    [Collection("files")]
    public class ConversionTests
    {
        /// <summary>
        /// Attribute name with two uses: set to 1 on a source to mark it for conversion in manual
        /// mode (J6), and expected as 1 on a generated IFC object (J4).
        /// </summary>
        private const string AUTO_PROCESSING = "pilot_bim_file_auto_processing";

        [Fact]
        public void J3_ConnectedClaimsRvtRegistersCommandsAndStartsAgainOnTheSameDatabase()
        {
            using (var listener = new Listener())
            {
                listener.Connect();
                // Connecting registers this processor in the global settings object under the
                // file-settings prefix plus "rvt".
                var settings = listener.Server.GetObject(BimGlobalSettings.SettingsObjectId);
                Assert.Equal(Listener.PROCESSOR, (string)settings.Attributes[BimGlobalSettings.FileSettingsAttributePrefix + "rvt"]);
                // Connecting does not write the common settings attribute; only SetMode does.
                Assert.False(settings.Attributes.ContainsKey("bim_common_settings"));
                // The remote command returns JSON, so the version string comes back wrapped in
                // quotes.
                Assert.Equal("\"1.0.0.0\"", listener.Server.CallRemoteCommand(Listener.PROCESSOR, nameof(ICadFarmOperationManager), "GetVersion"));

                // A second Connect on the same server is accepted, giving two sessions.
                listener.Connect();
                Assert.Equal(2, listener.Server.SessionCount);
            }
        }

        [Fact]
        public void J4_NewModelFileIsConvertedAndUploadedBesideIt()
        {
            using (var listener = new Listener())
            {
                listener.Connect();
                // Auto mode is needed here because the file is added without the AUTO_PROCESSING
                // mark.
                listener.SetMode(SourceFilesProcessingType.Auto);
                // 2621440 bytes is 2.5 times the 1048576-byte ChunkSize set in Listener.Settings.
                var source = listener.Add("house.rnp", 2621440);

                var ifc = listener.WaitForIfc(source);
                // The IFC title is the source name with its extension replaced by .ifc.
                Assert.Equal("house.ifc", (string)ifc.Attributes[Ascon.Pilot.DataModifier.Modifier.TITLE_ATTRIBUTE]);
                Assert.Equal(Listener.Folder, ifc.ParentId);
                Assert.Equal(1L, ifc.Attributes[AUTO_PROCESSING].IntValue);
                // 7 is the creator id Listener.Add passes; the IFC object, its snapshot and its
                // file must all carry it.
                Assert.Equal((7, 7, 7), (ifc.CreatorId, ifc.ActualFileSnapshot.CreatorId, ifc.ActualFileSnapshot.Files.Single().CreatorId));
                // Renga's FILE_DESCRIPTION line records the byte count of the file opened, so this
                // shows that all 2621440 bytes reached the converter.
                Assert.Contains("source size 2621440 bytes", listener.Body(ifc));
                Assert.Contains("FILE_SCHEMA(('IFC2X3'))", listener.Body(ifc));
                // The journal is filtered on IfcObjectId, and it is the source id that matches, so
                // that field holds the source's id.
                var operation = Listener.Journal(source).Single();
                Assert.Equal((ServerOperationStatus.Completed, 100, "house.rnp"), (operation.Status, operation.ProgressValue, operation.FileName));
            }
            // Outside any listener, opening a registered path that does not exist throws
            // FileNotFoundException and creates no file there.
            var storage = new StorageProvider();
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ifc");
            storage.Register(Guid.Empty, missing);
            Assert.Throws<FileNotFoundException>(() => storage.Open(Guid.Empty));
            Assert.False(File.Exists(missing));
        }

        [Fact]
        public void J5_NewVersionOfAConvertedModelGivesTheIfcANewVersion()
        {
            using (var listener = new Listener())
            {
                listener.Connect();
                listener.SetMode(SourceFilesProcessingType.Auto);
                var source = listener.Add("house.rnp", 10);
                var ifc = listener.WaitForIfc(source);

                // A 1000-byte second version of the source must reach the existing IFC, whose body
                // then reports 1000 bytes.
                listener.Server.AddVersion(source, new byte[1000]);
                Listener.WaitFor(() => listener.Body(listener.Server.GetObject(ifc.Id)).Contains("source size 1000 bytes") && listener.Server.PendingChanges == 0);
                // Still one relation and only two objects in the folder (source and IFC): the IFC
                // got a new version rather than a second IFC object being made.
                Assert.Single(listener.Server.GetObject(source).Relations);
                Assert.Equal(2, listener.Server.Objects().Count(x => x.ParentId == Listener.Folder));
            }
        }

        [Fact]
        public void J6_ManualModeConvertsOnlyMarkedObjectsAndFollowsTheSettingsObject()
        {
            using (var listener = new Listener())
            {
                // No SetMode call yet, so no common settings exist; only the marked file is
                // expected to convert.
                listener.Connect();
                var plain = listener.Add("plain.rnp", 10);
                var marked = listener.Add("marked.rnp", 10, new Dictionary<string, DValue> { { AUTO_PROCESSING, 1L } });
                listener.WaitForIfc(marked);
                // Checked after the marked file has converted, so the plain file has had its
                // chance and was skipped.
                Assert.Empty(listener.Server.GetObject(plain).Relations);

                listener.SetMode(SourceFilesProcessingType.Auto);
                // With its title set to "Drawing", this object is not taken up even in auto mode:
                // it gets no relation and no journal entry.
                var retitled = listener.Add("other.rnp", 10, new Dictionary<string, DValue> { { Ascon.Pilot.DataModifier.Modifier.TITLE_ATTRIBUTE, "Drawing" } });
                // Converting a later file gives the listener time to have seen the retitled one
                // before the checks below.
                listener.WaitForIfc(listener.Add("later.rnp", 10));
                Assert.Empty(listener.Server.GetObject(retitled).Relations);
                Assert.Empty(Listener.Journal(retitled));

                listener.SetMode(SourceFilesProcessingType.Manual);
                var manual = listener.Add("manual.rnp", 10);
                // Waiting for zero pending changes lets the listener accept the change without
                // converting it.
                Listener.WaitFor(() => listener.Server.PendingChanges == 0);
                Assert.Empty(listener.Server.GetObject(manual).Relations);
            }
        }

        [Fact]
        public void J7_ChangesMadeWhileNoListenerWasConnectedAreConvertedAtTheNextStart()
        {
            using (var listener = new Listener())
            {
                // The first client is disposed at once, so the file added next is left as one
                // pending change with no client to handle it.
                listener.Connect().Dispose();
                listener.SetMode(SourceFilesProcessingType.Auto);
                var source = listener.Add("house.rnp", 10);
                Assert.Equal(1, listener.Server.PendingChanges);

                // A fresh client must pick up the change left from before it connected.
                listener.Connect();
                listener.WaitForIfc(source);
            }
        }

        [Fact]
        public void J8_AModelThatCannotBeOpenedIsLoggedAndTheNextStillConverts()
        {
            // A MemoryAppender attached to the shared logger captures error events; it is removed
            // at the end so later tests do not feed it.
            var log = new MemoryAppender();
            ((log4net.Repository.Hierarchy.Logger)Logger.Instance.Logger).AddAppender(log);
            using (var listener = new Listener())
            {
                listener.Connect();
                listener.SetMode(SourceFilesProcessingType.Auto);
                // A zero-byte file makes Renga's OpenProject return Fail. The test waits for this
                // to show up as an Error log event carrying InvalidOperationException.
                var broken = listener.Add("broken.rnp", 0);
                Listener.WaitFor(() => log.GetEvents().Any(x => x.Level == log4net.Core.Level.Error && x.ExceptionObject is InvalidOperationException));
                var good = listener.Add("good.rnp", 10);
                Listener.WaitFor(() => listener.Server.GetObject(good).Relations.Any());
                Assert.Empty(listener.Server.GetObject(broken).Relations);
                // 3 objects: broken.rnp, good.rnp and good's IFC; the failed conversion left
                // nothing behind.
                Assert.Equal(3, listener.Server.Objects().Count(x => x.ParentId == Listener.Folder));
            }
            ((log4net.Repository.Hierarchy.Logger)Logger.Instance.Logger).RemoveAppender(log);
        }

        [Fact]
        public void J11_NewerMetadataMakesTheBackendReloadItsTypes()
        {
            using (var listener = new Listener())
            {
                listener.Connect();
                listener.SetMode(SourceFilesProcessingType.Auto);
                // Giving the project file type a new id of 42 on the server means the IFC can only
                // come out with TypeId 42 if the backend reloaded its types after the change.
                listener.Server.ChangeMetadata(Ascon.Pilot.DataModifier.Modifier.PROJECT_FILE_TYPE, 42);
                var source = listener.Add("house.rnp", 10);
                Assert.Equal(42, listener.WaitForIfc(source).TypeId);
            }
        }
    }
}
