/*
 * Declares the shared vocabulary of the experts server. It covers enums for process priority,
 * type, status and result code, dispatch policy and option, expert work mode, order status and log
 * message type. There are also a value type holding a process result and simple carriers for text
 * and voice messages to experts. ExpertsServerDefines.CheckMessage passes a non-negative message
 * code through and throws on a negative one, so a received code can be checked and used in one
 * call. A second namespace holds expert roles and phone-call acceptability.
 */
using System;

namespace ExpertsServer {
    public enum TMeasurementProcessPriority {
        /// <summary>
        /// Unknown is -1, so it sorts below Normal (0), and Minor, Major and Critical follow as 1,
        /// 2 and 3.
        /// </summary>
        Unknown = -1,
        Normal = 0,
        Minor,
        Major,
        Critical
    }

    public enum TMeasurementProcessType {
        Diagnose = 0,
        Consultancy
    }

    // an expert's result (experts server, message 7): a finished process is >= 0, the others are negative
    public enum TMeasurementProcessResultCode {
        NotProcessed = 0,
        Succeeded = 1,
        CancelledBySender = -1,
        Cancelled = -2,
        CancelledByTimeout = -3,
        Errored = -4,
        Unknown = -5,
        Redirected = -6
    }

    // a value: a process holds its own copy (TExpertMeasurementProcess.Reset sets it to default)
    public struct TMeasurementProcessResult {
        public TMeasurementProcessResultCode Code;
        public byte[] Data;
    }

    public enum TMeasurementProcessStatus {
        Dispatched = 0,
        Processing,
        SentToExpert,
        ArrivedToExpert,
        Completed,
        Unknown,
        Dispatching
    }

    public enum TDispatchExpertPolicy {
        None = 0,
        FFEP,
        FFZEP,
        Ekaterinburg,
        Arkhangelsk,
        Moscow,
        Unknown,
        ToAllSites
    }

    public enum TDispatchExpertOption {
        None = 0,
        LocalLevelOnly,
        ExceptLevel0
    }

    public enum TExpertWorkMode {
        Home = 0,
        WorkNoBillingTransactions
    }

    public enum TExpertsOrderStatus {
        SucceededProcessByExpert = 3
    }

    // message types of the expert's log (elements "MSG" + value)
    public enum TOperationMessageType {
        /// <summary>
        /// Values count from 0 in declaration order, so omevRedirect is 9 and
        /// omevSendTextMessageToExpert is 10; with the "MSG" prefix they become elements MSG9 and
        /// MSG10.
        /// </summary>
        omevLogin = 0,
        omevLogout,
        omevSetWorkMode,
        omevProcessMeasurement,
        omevProcessMeasurementWithPriority,
        omevMeasurementProcessIsArrived,
        omevMeasurementProcessIsProcessing,
        omevMeasurementProcessIsFinished,
        omevRequestExpertConsultancy,
        omevRedirect,
        omevSendTextMessageToExpert
    }

    public class TExpertTextMessage {
        public string SenderID = "";
        public string Message = "";
    }

    public class TExpertVoiceMessage {
        public string SenderID = "";
        public byte[] Message = null;
    }

    public class ExpertsServerDefines {
        public static int CheckMessage(int Message) {
            // Zero and positive codes are returned unchanged; CheckMessage(-3), for example,
            // throws with "errorcode: -3" in its message.
            if (Message < 0) throw new Exception("Error message is received from expert, errorcode: " + Message.ToString());
            return Message;
        }
    }
}

namespace MeasurementExperts {
    public enum TMeasurementExpertRole {
        Expert = 0,
        CITOExpert,
        CITOOnlyExpert,
        CITOCardiolog,
        CITOOnlyCardiolog,
        Redispatcher
    }

    public enum TExpertPhoneCallAcceptability {
        CITOOnly = 0
    }
}
