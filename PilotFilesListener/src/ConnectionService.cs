/*
 * Keeps an HTTP Pilot client connected and logged in, retrying every five seconds on errors that
 * reconnecting may cure. Init must be called before Connect. Connect sets the keep-connected flag
 * and loops until login succeeds, and a lost connection re-enters the same loop. A successful
 * login notifies the connection listener and raises ConnectionStateChanged, and a retryable
 * failure raises it with the exception. Disconnect clears the flag, disconnects if connected, and
 * tells the listener in each branch.
 */
using Ascon.Pilot.DataClasses;
using Ascon.Pilot.Server.Api;
using Ascon.Pilot.Transport;
using log4net;
using PilotFilesListener.Operations;
using System;
using System.Threading;

namespace PilotFilesListener
{
    internal class ConnectionService : IConnectionService, IConnectionLostListener
    {
        /// <summary>
        /// Milliseconds to wait between attempts.
        /// </summary>
        private const int RECONNECT_TIMEOUT = 5000;
        private HttpPilotClient _client;
        private ConnectionCredentials _credentials;
        private IConnectionListener _connectionListener;
        private ILog _logger;
        /// <summary>
        /// Set by Connect and cleared by Disconnect; the loop checks it on each pass and after each
        /// failure.
        /// </summary>
        private bool _keepConnected;
        /// <summary>
        /// Shared by the loop, ConnectOnce and Disconnect. C# lock is reentrant, so ConnectOnce can
        /// lock again inside the loop.
        /// </summary>
        private readonly object _locker = new object();

        public ConnectionService()
        {
            _logger = Logger.Instance;
        }

        public void Init(HttpPilotClient client, ConnectionCredentials credentials, IConnectionListener connectionListener)
        {
            _client = client;
            _credentials = credentials;
            _connectionListener = connectionListener;
            client.SetConnectionLostListener(this);
            IsConnected = false;
        }

        public bool IsConnected { get; private set; }

        public event EventHandler<ConnectionStateEventArgs> ConnectionStateChanged;

        private void ConnectOnce()
        {
            // Checked outside and inside the lock, so concurrent callers log in only once.
            if (!IsConnected)
            {
                lock (_locker)
                {
                    if (!IsConnected)
                    {
                        _client.Connect(false);
                        _client.GetAuthenticationApi().Login(_credentials.DatabaseName, _credentials.Username, _credentials.ProtectedPassword, _credentials.UseWindowsAuth, Constants.LICENSE_CODE);
                        IsConnected = true;
                        // The listener runs inside the lock and before the event is raised; Client
                        // builds its whole pipeline here.
                        _connectionListener.Connected();
                        ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(IsConnected, null));
                    }
                }
            }
        }

        private void ConnectionProcess()
        {
            // Leaves the loop once connected or once Disconnect clears the flag.
            while (!IsConnected && _keepConnected)
            {
                lock (_locker)
                {
                    try
                    {
                        ConnectOnce();
                    }
                    catch (Exception ex)
                    {
                        // Any other exception leaves the loop and reaches the caller of Connect or
                        // ConnectionLost.
                        if (ReconnectCouldHelp(ex) && _keepConnected)
                        {
                            ConnectionStateChanged?.Invoke(this, new ConnectionStateEventArgs(IsConnected, ex));
                            // The lock is held while sleeping, so a Disconnect call waits up to
                            // this timeout before it proceeds.
                            Thread.Sleep(RECONNECT_TIMEOUT);
                        }
                        else { throw; }
                    } 
                }
            }
        }

        public void Connect()
        {
            _keepConnected = true;
            ConnectionProcess();
        }

        public void Disconnect()
        {
            _keepConnected = false;
            lock (_locker)
            {
                try
                {
                    if (IsConnected)
                    {
                        _client.Disconnect();
                        IsConnected = false;
                        _connectionListener.Disconnected();
                    }
                    else
                    {
                        _connectionListener?.Disconnected();
                    }
                }
                catch (Exception e)
                {
                    _connectionListener?.Disconnected(e);
                }
            } 
        }

        /// <summary>
        /// Reconnects on the caller's thread; the loop runs only while _keepConnected is still set.
        /// </summary>
        public void ConnectionLost(Exception ex = null)
        {
            IsConnected = false;
            _logger.Debug(ex);
            ConnectionProcess();
        }

        /// <summary>
        /// Transport, offline, unauthorized and timeout errors are retried; others, such as
        /// ArgumentException, are rethrown.
        /// </summary>
        public static bool ReconnectCouldHelp(Exception ex)
        {
            return ex is TransportException
                || ex is PilotServerOfflineException
                || ex is UnauthorizedAccessException
                || ex is TimeoutException;
        }
    }
}
