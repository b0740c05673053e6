using Ascon.Pilot.BimConverters.Core;

namespace PilotFilesListener.Operations
{
    /// <summary>
    /// Processes an object again on request; served to clients as IFileOperationManager.
    /// </summary>
    interface IRepeatProcessingService : IFileOperationManager
    {
    }
}
