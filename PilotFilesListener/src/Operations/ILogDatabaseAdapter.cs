/*
 * Hands out the reader and the writer of one operations log database.
 */
using System;

namespace PilotFilesListener.Operations
{
    interface ILogDatabaseAdapter : IDisposable
    {
        ILogDatabaseReader GetReader();
        ILogDatabaseWriter GetWriter();
    }
}
