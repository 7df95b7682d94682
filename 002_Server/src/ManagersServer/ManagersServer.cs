/*
 * Runs a TCP listener on a background thread that accepts manager clients and wraps each accepted
 * socket in a TManagerConnection tied to this server. The constructor creates the configuration,
 * the database adapter and the thread, but does not start the thread. Start launches the accept
 * loop, and Stop or Dispose close the listening socket so that the blocked Accept throws and the
 * loop ends.
 */
using System;
using SocketConnection;
using System.Threading;


namespace ManagersServer
{
public class TManagersServer
{
internal DevicesServer.TDevicesServer DevicesServer;
internal ExpertsServer.TExpertsServer ExpertsServer;

public TManagersServerConfiguration Configuration;
public EvroVio.TDatabaseAdapter DatabaseAdapter = null;

private System.Net.Sockets.Socket socket = null;
private System.Threading.Thread Listening;

public TManagersServer(DevicesServer.TDevicesServer pDevicesServer, ExpertsServer.TExpertsServer pExpertsServer) {
  DevicesServer = pDevicesServer;
  ExpertsServer = pExpertsServer;
  Configuration = new TManagersServerConfiguration();
  DatabaseAdapter = new EvroVio.TDatabaseAdapter();

  ThreadStart New = new ThreadStart(Listen);
  Listening = new Thread(New);
  // A background thread does not keep the process alive on shutdown.
  Listening.IsBackground = true;
  } // TManagersServer

public void Dispose() {
  if (Listening != null) { 
    // Closing the socket first makes the blocked Accept throw, which ends Listen through its outer
    // catch.
    if (socket != null) socket.Close();
    try {
      Listening.Interrupt();      
      } 
    catch (Exception) {
      }
    Listening = null;
    }
  if (DatabaseAdapter != null) { DatabaseAdapter.Close(); DatabaseAdapter = null; }
  } // Dispose

public void Start() {
  // A Thread can run only once, so calling Start after Stop throws; after Dispose, Listening is
  // null.
  Listening.Start();
  } // Start

public void Stop() {
  if (socket != null) socket.Close();
  try {
    Listening.Interrupt();
    }
  catch (Exception) {
    }
  } // Stop

private void Listen() {
  try {
    // Fixes number and date formatting on this thread to en-US, whatever the machine's culture is.
    System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.CreateSpecificCulture("en-US");

    System.Net.IPEndPoint LocalEP = new System.Net.IPEndPoint(System.Net.IPAddress.Any, Configuration.ListeningPort);
    socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, System.Net.Sockets.SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
    try {
      socket.Bind(LocalEP);

      socket.Listen(Configuration.MaxConnections);
      EvroVio.TLog.Instance.WriteInfo("ManagersServer", "server is listening, port: " + Configuration.ListeningPort.ToString());

      while (true)
        {
        System.Net.Sockets.Socket ClientSocket = socket.Accept();

        // While the server is inactive, connections are still accepted but closed at once, so
        // clients see a disconnect instead of waiting in the backlog.
        if (Configuration.ServerIsActive) {
          TManagerConnection Connection = new TManagerConnection(this, new TSocketConnection(new TClientSocket(ClientSocket)));
          }
        else
          ClientSocket.Close();
        } // while
      }
    finally {
      socket.Close();
      }
    } 
  catch (Exception E) {
    // Any failure, including the one caused by Stop closing the socket, is logged here and ends
    // the thread.
    EvroVio.TLog.Instance.WriteInfo("ManagersServer", "server stopped listening: " + E.Message);
    }
  } // Listen

} // TManagersServer
} // ManagersServer
