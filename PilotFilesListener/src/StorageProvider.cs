/*
 * Maps file ids to local paths so that uploaded files can be read back by id. Only reading is
 * supported; Create and ClearActualFileId throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ascon.Pilot.DataModifier;
using PilotFilesListener.Settings;

namespace PilotFilesListener
{
    public class StorageProvider : IFileStorage, IFileStorageProvider
    {
        private Dictionary<Guid, string> _files = new Dictionary<Guid, string>();

      

        public Stream Create(Guid fileId) => throw new NotSupportedException();

        /// <summary>
        /// Registering an id that is already present replaces its path.
        /// </summary>
        public void Register(Guid id, string path)
        {
            if (!_files.ContainsKey(id))
                _files.Add(id, path);
            else
                _files[id] = path;
        }

        public Stream Open(Guid id)
        {            
            // An unregistered id makes the dictionary lookup throw KeyNotFoundException.
            return File.OpenRead(_files[id]);
        }

        public void ClearActualFileId(Guid objId) => throw new NotSupportedException();
    }
}
