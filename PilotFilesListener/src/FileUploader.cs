/*
 * Copies the new file bodies listed in a changeset from the storage provider to the file archive,
 * one body after another, in chunks of at most one mebibyte, each sent with the offset where it
 * starts.
 */
using System;
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.DataModifier;
using Ascon.Pilot.Server.Api.Contracts;

namespace PilotFilesListener
{
    /// <summary>
    /// Sends the new file bodies of a changeset to the file archive, reading them from the storage
    /// provider.
    /// </summary>
    internal class FileUploader
    {
        private const int CHUNK_SIZE = 1024 * 1024;
        private readonly IFileArchiveApi _fileArchiveApi;
        private readonly IFileStorageProvider _storageProvider;

        public FileUploader(IFileArchiveApi fileArchiveApi, IFileStorageProvider storageProvider)
        {
            _fileArchiveApi = fileArchiveApi;
            _storageProvider = storageProvider;
        }

        public void Upload(DChangesetData changesetData)
        {
            foreach (var id in changesetData.NewFileBodies)
            {
                using (var stream = _storageProvider.Open(id))
                {
                    var buffer = new byte[CHUNK_SIZE];
                    long position = 0;
                    int read;
                    // The loop runs at least once, so an empty body still sends one empty chunk at
                    // offset 0.
                    do
                    {
                        read = stream.Read(buffer, 0, buffer.Length);
                        // Only the bytes that Read returned are sent. When every Read fills the
                        // buffer, a 2.5 MiB body goes as chunks at offsets 0, 1 MiB and 2 MiB.
                        var chunk = new byte[read];
                        Array.Copy(buffer, chunk, read);
                        _fileArchiveApi.PutFileChunk(id, chunk, position);
                        position += read;
                    } while (position < stream.Length);
                }
            }
        }
    }
}
