/*
 * Sends one DICOM file by C-STORE with the fo-dicom client and turns its asynchronous callbacks
 * into a blocking call. The store-response and association-rejected handlers write their outcome
 * into Result and set Result_Signal. Transmit waits on that signal for the given timeout and then
 * rethrows whatever exception Result holds. Both fields belong to the instance, so each call
 * shares them with any earlier call on the same object.
 */
using System;
using System.Threading;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using FellowOakDicom.Network.Client.EventArguments;
using FellowOakDicom;

//-----------------------------------------------------------------------------
namespace EvroVio
{
    internal class TDICOMTransceiver
    {
        public void Transmit(string FileName, string dicomRemoteHost, int dicomRemoteHostPort, bool useTls, string ClientAe, string HostAe, int Timeout)
        {
            IDicomClient client = DicomClientFactory.Create(dicomRemoteHost, dicomRemoteHostPort, useTls, ClientAe, HostAe);

            var request = new DicomCStoreRequest(FileName, DicomPriority.Medium);
            request.OnResponseReceived += OnStoreResponseReceivedFromRemoteHost;
            client.AddRequestAsync(request);

            client.AssociationRejected += OnAssociationRejected;
            client.AssociationAccepted += OnAssociationAccepted;
            client.AssociationReleased += OnAssociationReleased;

            client.SendAsync().ConfigureAwait(false);

            // Timeout is in milliseconds, and -1 waits indefinitely. If neither handler fires in
            // time, a TimeoutException is thrown even if a response arrives afterwards.
            if( !Result_Signal.WaitOne( Timeout ) )
                throw new System.TimeoutException();

            // Result is null after a successful store, so nothing is thrown and the method returns
            // normally.
            if (Result is System.Exception)
                throw (System.Exception)Result;
        }
        

        private void OnStoreResponseReceivedFromRemoteHost(DicomCStoreRequest request, DicomCStoreResponse response)
        {
            // Any status other than Success becomes an exception carrying the status description
            // as its message.
            if (response.Status == DicomStatus.Success)
                this.Result = null;
            else
                this.Result = new System.Exception( response.Status.Description );

            this.Result_Signal.Set();
        }
        
        /// <summary>
        /// Accepted and released associations need no action, because only a store response or a
        /// rejection ends the wait.
        /// </summary>
        private void OnAssociationAccepted(object sender, AssociationAcceptedEventArgs e)
        {
        }

        private void OnAssociationRejected(object sender, AssociationRejectedEventArgs e)
        {
            // The rejection reason's text becomes the exception message thrown by Transmit.
            this.Result = new System.Exception( e.Reason.ToString() );
            this.Result_Signal.Set();
        }

        private void OnAssociationReleased(object sender, EventArgs e)
        {
        }
        //---------------------------------------------------------------------
        private object Result = null;
        /// <summary>
        /// Starts unsignalled, and being auto-reset it returns to unsignalled once a wait is
        /// released.
        /// </summary>
        private AutoResetEvent Result_Signal = new AutoResetEvent(false);
    }

}
//-----------------------------------------------------------------------------
