/*
 * Moves file content between the Pilot file archive and local disk, and records converted results
 * back into Pilot. Download streams an archived file in chunks into a temporary folder and reports
 * progress. Each upload method registers the local path with the shared file storage under a new
 * id, then builds and applies a Modifier change. One creates a new project file linked from its
 * source by an IFC_SOURCE relation; the other adds a snapshot to the object such a relation
 * already points to.
 */
using System;
using System.IO;
using System.Linq;
using Ascon.Pilot.BimConverters.Core;
using Ascon.Pilot.Common;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using Ascon.Pilot.Server.Api.Contracts;
using PilotFilesListener.Operations;
using PilotFilesListener.Settings;

namespace PilotFilesListener
{
    internal class FilesController : IFilesController
    {
        private readonly IFileArchiveApi _fileArchive;
        private readonly Settings.Settings _settings;
        private readonly IBackend _backend;
        private readonly IFileStorage _storageProvider;

        public FilesController(IFileArchiveApi fileArchive, Settings.Settings settings, IBackend backend, IFileStorage storageProvider)
        {
            _fileArchive = fileArchive;
            _settings = settings;
            _backend = backend;
            _storageProvider = storageProvider;
        }

        public string Download(INFile file, IOperationBuilder operation)
        {
            var tempPath = Path.Combine(Ascon.Pilot.Common.SpecialDirectoryProvider.GetTempPath(), "Pilot-Bim");
            // The local name is the file id with the original extension, so a file named model.rvt
            // is saved as <id>.rvt.
            var filePath = Path.Combine(tempPath, Path.ChangeExtension(file.Id.ToString(), Path.GetExtension(file.Name)));
            // File.OpenWrite does not truncate, so an older, longer file at this path is deleted
            // first to avoid leftover bytes at its end.
            if (File.Exists(filePath))
                File.Delete(filePath);
            if (!Directory.Exists(tempPath))
                Directory.CreateDirectory(tempPath);
            using (var writer = new BinaryWriter(File.OpenWrite(filePath)))
            {
                var position = _fileArchive.GetFilePosition(file.Id);
                var size = file.Size;
                while (size > 0)
                {
                    var chunkSize = size > _settings.ChunkSize ? _settings.ChunkSize : (int)size;
                    // The offset is the archive position plus the bytes already written. For a 2.5
                    // MiB file with 1 MiB chunks, reads start at +0, +1 MiB and +2 MiB, and
                    // progress goes 40, 80, 100. A zero-size file makes no reads and stays empty.
                    var chunk = _fileArchive.GetFileChunk(file.Id, position + file.Size - size, chunkSize);
                    writer.Write(chunk);
                    size -= chunkSize;
                    var progress = (int)Math.Round((100L * (file.Size - size)) / (double)file.Size);
                    operation.ChangeProgress(ServerOperationStatus.DirectoryCreating, progress);
                }
                writer.Close();
                return filePath;
            }
        }

        public void UploadNewFileVersion(string filePath, DObject sourceFile)
        {
            var relation = sourceFile.Relations.FirstOrDefault(x => x.Name == "IFC_SOURCE");
            // When the found relation has an empty id, there is no target to update and nothing is
            // uploaded.
            if (relation.Id == Guid.Empty)
                return;
            var id = Guid.NewGuid();
            // The path is registered before the change is built, so the storage handed to
            // AddLocalFile can open it by this id.
            _storageProvider.Register(id, filePath);
            var modifier = new Modifier(_backend);
            var fileName = Path.GetFileName(filePath);
            // The new snapshot on the related object reuses the reason of the source file's
            // current snapshot, and the creator ids below are copied from the source file.
            var changesBuilder = modifier.EditObject(relation.TargetId).CreateSnapshot(sourceFile.ActualFileSnapshot.Reason);
            var fileBuilder = changesBuilder.AddLocalFile(id, fileName, DateTime.Now, DateTime.Now, DateTime.Now, _storageProvider);
            changesBuilder.Change.New.Dto.CreatorId = sourceFile.CreatorId;
            changesBuilder.Change.New.Dto.ActualFileSnapshot.CreatorId = sourceFile.CreatorId;
            fileBuilder.Dto.CreatorId = sourceFile.CreatorId;
            modifier.Apply();
        }

        public void UploadNewFile(string filePath, Guid parentId, Guid relatedFileId, string name, int sourceFileCreatorId)
        {
            var id = Guid.NewGuid();
            _storageProvider.Register(id, filePath);
            var modifier = new Modifier(_backend);
            // The same new id serves as the object id, the file id and the target of the relation
            // added below.
            var changesBuilder = modifier.CreateProjectFile(id, parentId, name);
            changesBuilder.SetAttribute("pilot_bim_file_auto_processing", 1L);
            var fileBuilder = changesBuilder.AddLocalFile(id, name, DateTime.Now, DateTime.Now, DateTime.Now, _storageProvider);
            changesBuilder.Change.New.Dto.CreatorId = sourceFileCreatorId;
            changesBuilder.Change.New.Dto.ActualFileSnapshot.CreatorId = sourceFileCreatorId;
            fileBuilder.Dto.CreatorId = sourceFileCreatorId;
            // The relation runs from the source file to the new one, which is the direction in
            // which UploadNewFileVersion and RepeatProcessingService follow it through TargetId.
            modifier.AddRelation(relatedFileId, id, RelationType.File, "IFC_SOURCE");
            modifier.Apply();
        }
    }
}
