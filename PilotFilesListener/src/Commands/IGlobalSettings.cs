/*
 * Declares lookup and registration of the command processor name for a file extension.
 */
namespace PilotFilesListener.Commands
{
    interface IGlobalSettings
    {
        string GetCommandProcessor(string fileExtension);
        void RegisterCommandProcessor(string fileExtension, string commandProcessorName);
    }
}
