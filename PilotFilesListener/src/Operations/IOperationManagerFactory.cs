/*
 * Supplies the manager used to track server operations.
 */
namespace PilotFilesListener.Operations
{
    public interface IOperationManagerFactory
    {
        ILogOperationsManager CreateOperationsManager();
    }
}
