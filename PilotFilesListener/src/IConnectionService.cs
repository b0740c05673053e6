/*
 * Declares a service that connects to the server with an HTTP client and credentials. It raises an
 * event on state changes and tells a listener of connects and of disconnects, with an optional
 * cause.
 */
using System;
using Ascon.Pilot.Server.Api;

namespace PilotFilesListener
{
    public interface IConnectionListener
    {
        void Connected();
        void Disconnected(Exception exception = null);
    }

    /// <summary>
    /// <p>Позволяет подключиться к серверу Pilot и следить за соединением</p>
    /// </summary>
    public interface IConnectionService
    {
        bool IsConnected { get; }
        void Init(HttpPilotClient client, ConnectionCredentials credentials, IConnectionListener connectionListener);
        event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;
        void Connect();
        void Disconnect();
    }
}
