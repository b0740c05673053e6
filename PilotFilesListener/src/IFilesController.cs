/*
 * Downloads a file under an operation, and uploads a local file either as a new version or as a
 * new file.
 */
using System;
using Ascon.Pilot.DataClasses;
using PilotFilesListener.Operations;

namespace PilotFilesListener
{
    interface IFilesController
    {
        string Download(INFile file, IOperationBuilder operation);
        void UploadNewFileVersion(string filePath, DObject sourceFile);
        void UploadNewFile(string filePath, Guid parentId, Guid relatedFileId, string name, int sourceFileCreatorId);
    }
}
