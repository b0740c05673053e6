/*
 * Carries connection state for ConnectionStateChanged; DisconnectException holds a failed
 * attempt's error and is null after a successful login.
 */
using System;

namespace PilotFilesListener
{
    public class ConnectionStateEventArgs : EventArgs
    {
        public ConnectionStateEventArgs(bool isConnected, Exception disconnectException)
        {
            IsConnected = isConnected;
            DisconnectException = disconnectException;
        }

        public bool IsConnected { get; }

        public Exception DisconnectException { get; }
    }
}
