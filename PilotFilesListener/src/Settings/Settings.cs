/*
 * Settings stored as XML: the processing rules, the download chunk size in bytes, and the server
 * connection parameters.
 */
using Ascon.Pilot.Common.Connection;
using Ascon.Pilot.DataClasses;

namespace PilotFilesListener.Settings
{
    public class Settings
    {
        public DRule[] Rules { get; set; }

        public int ChunkSize { get; set; }

        public ConnectionParams ConnectionParams { get; set; }
    }
}
