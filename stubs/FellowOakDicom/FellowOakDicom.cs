// Stand-in for the few fo-dicom members that TDICOMTransceiver calls (fo-dicom is not served by the
// package registry). The C-STORE itself is handed to dcmtk's storescu (Debian package dcmtk); its
// outcome comes back as fo-dicom reports it: a response with a status, or a rejected association.
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client.EventArguments;

namespace FellowOakDicom.Network {
    /// <summary>
    /// Here Low, Medium and High are 0, 1 and 2, unlike fo-dicom, where Medium is 0, High 1 and Low
    /// 2, as in the DICOM priority field.
    /// </summary>
    public enum DicomPriority {
        Low,
        Medium,
        High
    }

    public class DicomStatus {
        public static readonly DicomStatus Success = new DicomStatus("Success");

        public string Description;

        public DicomStatus(string pDescription) {
            Description = pDescription;
        }
    }

    public class DicomCStoreResponse {
        public DicomStatus Status;

        public DicomCStoreResponse(DicomStatus pStatus) {
            Status = pStatus;
        }
    }

    public class DicomCStoreRequest {
        public delegate void ResponseDelegate(DicomCStoreRequest request, DicomCStoreResponse response);

        public string FileName;
        public DicomPriority Priority;
        public event ResponseDelegate OnResponseReceived;

        public DicomCStoreRequest(string pFileName, DicomPriority pPriority) {
            FileName = pFileName;
            Priority = pPriority;
        }

        internal void DoResponseReceived(DicomCStoreResponse Response) {
            if (OnResponseReceived != null) OnResponseReceived(this, Response);
        }
    }
}

namespace FellowOakDicom.Network.Client.EventArguments {
    public class AssociationAcceptedEventArgs : EventArgs {
    }

    public class AssociationRejectedEventArgs : EventArgs {
        /// <summary>
        /// In this stub Reason is text taken from storescu's output, unlike fo-dicom, where Result,
        /// Source and Reason are reject enum values.
        /// </summary>
        public string Reason;

        public AssociationRejectedEventArgs(string pReason) {
            Reason = pReason;
        }
    }
}

namespace FellowOakDicom.Network.Client {
    public interface IDicomClient {
        event EventHandler<AssociationAcceptedEventArgs> AssociationAccepted;
        event EventHandler<AssociationRejectedEventArgs> AssociationRejected;
        event EventHandler AssociationReleased;
        Task AddRequestAsync(DicomCStoreRequest Request);
        Task SendAsync();
    }

    public static class DicomClientFactory {
        public static IDicomClient Create(string Host, int Port, bool UseTls, string CallingAe, string CalledAe) {
            return new TStoreSCUClient(Host, Port, UseTls, CallingAe, CalledAe);
        }
    }

    internal class TStoreSCUClient : IDicomClient {
        private string Host, CallingAe, CalledAe;
        private int Port;
        private bool UseTls;
        private System.Collections.Generic.List<DicomCStoreRequest> Requests = new System.Collections.Generic.List<DicomCStoreRequest>();

        public event EventHandler<AssociationAcceptedEventArgs> AssociationAccepted;
        public event EventHandler<AssociationRejectedEventArgs> AssociationRejected;
        public event EventHandler AssociationReleased;

        public TStoreSCUClient(string pHost, int pPort, bool pUseTls, string pCallingAe, string pCalledAe) {
            Host = pHost; Port = pPort; UseTls = pUseTls; CallingAe = pCallingAe; CalledAe = pCalledAe;
        }

        public Task AddRequestAsync(DicomCStoreRequest Request) {
            Requests.Add(Request);
            return Task.FromResult(0);
        }

        /// <summary>
        /// Runs a separate storescu process for each queued request and raises AssociationAccepted
        /// once per request, unlike fo-dicom, which sends the queued requests over one association.
        /// </summary>
        public Task SendAsync() {
            return Task.Run(() => {
                foreach (DicomCStoreRequest Request in Requests) {
                    string Output;
                    int Code = StoreSCU(Request.FileName, out Output);
                    if (Output.Contains("Association Rejected")) {
                        if (AssociationRejected != null) AssociationRejected(this, new AssociationRejectedEventArgs(Output.Trim()));
                        return;
                    }
                    if (Code != 0 && !Output.Contains("Association Accepted")) {
                        if (AssociationRejected != null) AssociationRejected(this, new AssociationRejectedEventArgs("association failed: " + Output.Trim()));
                        return;
                    }
                    if (AssociationAccepted != null) AssociationAccepted(this, new AssociationAcceptedEventArgs());
                    Request.DoResponseReceived(new DicomCStoreResponse(Code == 0 ? DicomStatus.Success : new DicomStatus(Output.Trim())));
                }
                if (AssociationReleased != null) AssociationReleased(this, EventArgs.Empty);
            });
        }

        private int StoreSCU(string FileName, out string Output) {
            ProcessStartInfo Info = new ProcessStartInfo("storescu");
            Info.Arguments = "-v " + (UseTls ? "+tls-anonymous " : "") + "-aet \"" + CallingAe + "\" -aec \"" + CalledAe + "\" " + Host + " " + Port + " \"" + FileName + "\"";
            Info.UseShellExecute = false;
            Info.RedirectStandardOutput = true;
            Info.RedirectStandardError = true;
            using (Process P = Process.Start(Info)) {
                Task<string> Err = P.StandardError.ReadToEndAsync();
                string Out = P.StandardOutput.ReadToEnd();
                P.WaitForExit();
                Output = Out + Err.Result;
                return P.ExitCode;
            }
        }
    }
}
