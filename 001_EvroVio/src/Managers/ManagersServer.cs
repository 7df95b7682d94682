/*
 * Accepts manager clients on a TCP port and hands each connection to a TManagerConnection, which
 * gets this server and, through it, the devices server, the experts server and a shared database
 * adapter. The constructor loads the configuration and starts a background listening thread at
 * once. Dispose closes the listening socket and the adapter.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Globalization;
using DevicesServer;
using ExpertsServer;

namespace ManagersServer
{
    public class TManagersServer
    {
        internal TDevicesServer DevicesServer;
        internal TExpertsServer ExpertsServer;
        public TManagersServerConfiguration Configuration;
        private Thread Listening;
        public EvroVio.TDatabaseAdapter DatabaseAdapter = null;
        private Socket socket = null;
        public TManagersServer(TDevicesServer pDevicesServer, TExpertsServer pExpertsServer)
        {
            this.DevicesServer = pDevicesServer;
            this.ExpertsServer = pExpertsServer;
            Configuration = new TManagersServerConfiguration();
            DatabaseAdapter = new EvroVio.TDatabaseAdapter();
            ThreadStart xStart = new ThreadStart(Listen);
            Listening = new Thread(xStart);
            // Marked as background so the thread does not keep the process alive on exit.
            Listening.IsBackground = true;
            Listening.Start();
        }
        public void Dispose()
        {
            if (Listening != null)
            {
                // Closing the socket first makes the blocking Accept throw, which ends the loop
                // through the catch in Listen. Abort then covers a thread still busy elsewhere,
                // and its failure, for example where Abort is not supported, is ignored.
                if (socket != null) socket.Close();
                try { Listening.Abort(); }
                catch (Exception) { }
                Listening = null;
            }
            if (DatabaseAdapter != null)
            {
                DatabaseAdapter.Close();
                DatabaseAdapter = null;
            }
        }
        private void Listen()
        {
            try
            {
                // Fixes number and date formatting for everything run on this thread.
                Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture("en-US");
                // The port is read only once, when binding, so a later change in the configuration
                // file has no effect on this listener. MaxConnections is the backlog of pending
                // accepts, not a cap on open connections.
                IPEndPoint endPoint = new IPEndPoint(IPAddress.Any, Configuration.ListeningPort);
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    socket.Bind(endPoint);
                    socket.Listen(Configuration.MaxConnections);
                    while (true)
                    {
                        Socket xClientSocket = socket.Accept();
                        // Read on every accept, so toggling ServerIsActive in the file turns
                        // service on or off without rebinding. While inactive, clients are
                        // accepted and then closed at once.
                        if (Configuration.ServerIsActive)
                        {
                            SocketConnection.TClientSocket xSocket = new SocketConnection.TClientSocket(xClientSocket);
                            SocketConnection.TSocketConnection xConnection = new SocketConnection.TSocketConnection(xSocket);
                            // The connection object is not stored, and Dispose does not reach it.
                            TManagerConnection xConn = new TManagerConnection(this, xConnection);
                        }
                        else xClientSocket.Close();
                    }
                }
                finally
                {
                    socket.Close();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a bind error or the socket closed by Dispose, stops
                // listening for good; there is no retry.
                System.Diagnostics.Trace.TraceError("Managers server listener stopped: " + ex);
            }
        }
    }
}
