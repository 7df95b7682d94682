/*
 * Sends one file to a remote DICOM node as a C-STORE request and blocks the caller until a
 * callback reports the outcome or the timeout passes. The response and rejection handlers store
 * null or an exception in Result and set Result_Signal, and Transmit then rethrows any stored
 * exception.
 */
using System;
using System.Threading;
using FellowOakDicom;
using FellowOakDicom.Log;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using FellowOakDicom.Network.Client.EventArguments;

namespace EvroVio
{
  /// <summary>
  /// Summary description for TDICOMTransceiver.
  /// </summary>
  internal class TDICOMTransceiver
  {
    private object Result = null;
    private AutoResetEvent Result_Signal = new AutoResetEvent(false);
    public void Transmit(string FileName, string dicomRemoteHost, int dicomRemoteHostPort, bool useTls, string ClientAe, string HostAe, int Timeout)
    {
      var client = DicomClientFactory.Create(dicomRemoteHost, dicomRemoteHostPort, useTls, ClientAe, HostAe);
      DicomCStoreRequest request = new DicomCStoreRequest(FileName);
      request.OnResponseReceived += OnStoreResponseReceivedFromRemoteHost;
      client.AddRequestAsync(request);
      client.AssociationRejected += OnAssociationRejected;
      client.AssociationAccepted += OnAssociationAccepted;
      client.AssociationReleased += OnAssociationReleased;
      client.SendAsync();
      // WaitOne takes milliseconds, so a Timeout of 5000 waits five seconds; if no handler sets
      // the signal by then, a TimeoutException is thrown.
      if (!Result_Signal.WaitOne(Timeout)) throw new TimeoutException();
      if (Result is System.Exception) throw (System.Exception)Result;

    }
    private void OnStoreResponseReceivedFromRemoteHost(DicomCStoreRequest request, DicomCStoreResponse response)
    {
      // A non-success status becomes an exception carrying the status description, which Transmit
      // rethrows on the waiting thread.
      if (response.Status == DicomStatus.Success) Result = null; else Result = new System.Exception(response.Status.Description);
      Result_Signal.Set();
    }
    private void OnAssociationAccepted(object sender, AssociationAcceptedEventArgs e)
    {
    }
    private void OnAssociationRejected(object sender, AssociationRejectedEventArgs e)
    {
      Result = new System.Exception(e.Reason.ToString());
      Result_Signal.Set();
    }
    private void OnAssociationReleased(object sender, EventArgs e)
    {
    }
  }
}
