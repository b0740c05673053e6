/*
 * Decides whether a single object change is one this service can process.
 */
using Ascon.Pilot.DataClasses;

namespace PilotFilesListener
{
    interface IFileProcessingService
    {
        bool CanProcessChange(INChange change);
    }
}
