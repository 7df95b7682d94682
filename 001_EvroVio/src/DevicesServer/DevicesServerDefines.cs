/*
 * Shared numeric vocabulary of the devices protocol, all as constants on one class: command codes,
 * result codes, error codes, measurement text file names, option bit flags, a message-type enum
 * and transmission data types. The only behavior is CheckResponse, which passes non-negative
 * replies through unchanged and turns negative error codes into exceptions. Command, result and
 * error values form separate sets, so the same number (0 as cmdNone, errSuccess and
 * resCheckObjectExist) means different things depending on which set the caller is reading.
 */
namespace DevicesServer
{
    public class DevicesServerDefines
    {
        // ---------------------------------------
        public const int DescriptorSize = 4;

        // ---------------------------------------
        public const int cmdNone = 0;
        /// <summary>
        /// Command values are not listed in numeric order. Across this block each value from 1 to
        /// 38 is used exactly once, so a new command has to take an unused value such as 39 rather
        /// than follow its neighbour.
        /// </summary>
        public const int cmdDisconnect = 37;
        public const int cmdReceiveObjectMeasurement = 1;
        public const int cmdProcessObjectMeasurement = 2;
        public const int cmdSendNewObjects = 3;
        public const int cmdReceiveNewObject = 4;
        public const int cmdCheckObject = 5;
        public const int cmdSendObjectMeasurementsList = 6;
        public const int cmdSendObjectMeasurementsList1 = 29;
        public const int cmdSendObjectMeasurementsList2 = 31;
        public const int cmdSendObjectMeasurementsList3 = 36;
        public const int cmdSendObjectMeasurement = 7;
        public const int cmdSendObjectFDBMeasurementByList = 18;
        public const int cmdSendObjectFDBMeasurement       = 20;
        public const int cmdSendObjectFDBMeasurementContentList = 19;
        public const int cmdSendObjectsList = 8;
        public const int cmdSendObject = 9;
        public const int cmdCreateNewObject = 10;
        public const int cmdReceiveAndProcessObjectMeasurementWithPriority = 11;
        public const int cmdReceiveAndProcessObjectMeasurementWithPriorityWithDispatchExpertTimeout = 12;
        public const int cmdReceiveAndProcessObjectMeasurementWithSpecifiedExpert = 13;
        public const int cmdReceiveAndProcessObjectMeasurementWithSpecifiedExpert1 = 16;
        public const int cmdReceiveAndProcessObjectTypedMeasurementWithSpecifiedExpert = 23;
        public const int cmdReceiveAndProcessObjectTypedMeasurementWithSpecifiedExpert1 = 25;
        public const int cmdReceiveAndProcessObjectTypedMeasurementWithSpecifiedExpertWithOptions = 26;
        public const int cmdReceiveAndProcessObjectTypedMeasurementWithSpecifiedExpertWithOptions1 = 33;
        public const int cmdReceiveAndProcessObjectTypedMeasurementPortionWithSpecifiedExpertWithOptions = 30;
        public const int cmdReceiveAndProcessObjectTypedMeasurementPortionWithSpecifiedExpertWithOptions1 = 32;
        public const int cmdReceiveAndProcessObjectTypedMeasurementPortionWithSpecifiedExpertWithOptions2 = 34;

        public const int cmdReceiveObjectMeasurements = 14;
        public const int cmdReceiveObjectMeasurements1 = 27;
        public const int cmdReceiveObjectsMeasurements = 15;
        public const int cmdReceiveObjectsMeasurements1 = 28;
        public const int cmdReceiveObjectLongTermMeasurement = 17;
        public const int cmdGetHolterMeasurementsList = 21;
        public const int cmdGetHolterMeasurementsListByObjectName = 22;
        public const int cmdCancelMeasurementProcess = 24;
        public const int cmdGetMeasurementRequestDataCounter = 35;
        public const int cmdGetServerInfo = 38;

        // ---------------------------------------
        public const int resProcessObjectMeasurementDone = 1;
        public const int resProcessObjectMeasurementMessage = 2;
        public const int resProcessObjectMeasurementError = 3;
        public const int resProcessObjectMeasurementTypedMessage = 4;
        public const int resProcessObjectMeasurementTypedError = 5;
        public const int resProcessObjectMeasurementProcessed = 6;
        public const int resProcessObjectMeasurementProcessedWithNextPortionInterval = 7;
        public const int resProcessObjectMeasurementProcessedWithResult = 9;
        public const int resProcessObjectMeasurementDoneWithNextPortionInterval = 8;

        public const int resCheckObjectExist = 0;

        // ********************************************************
        // ---------------------------------------
        public const int errSuccess                     =  0;
        public const int errError                       = -1;
        public const int errUnknownDevice               =-10;
        public const int errMeasurementAlreadyExist     =-11;
        public const int errServerDeviceIsBusy          =-12;
        public const int errAuthenticationIsFailed      =-13;
        public const int errOperationIsNotAllowed       =-14;
        public const int errAccessIsDenied              =-15;
        public const int errFileIsNotFound              =-16;
        public const int errDeviceIsBlocked             =-17;
        public const int errDeviceAccountIsTooLow       =-18;
        public const int errMeasurementProcessIsNotFound  = -19;
        public const int errMeasurementProcessIsNotCancelled  =-20;
        // ********************************************************
        public const string MeasurementMessageFileName = "Text.msg";
        public const string MeasurementErrorFileName = "Text.err";
        // ********************************************************
        public const int PROCESS_OBJECT_MEASUREMENT_OPTION_IGNOREPROCESSED = 1;
        // ********************************************************
        public const int PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_IGNOREPROCESSED = 1;
        public const int PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_REQUESTTOPROCESS = 2;
        public const int PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_FINALPORTION = 4;
        public const int PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_WITHHEADER = 8;
        public const int PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_STITCH = 16;
        public const int PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_NEEDMEASUREMENTID = 32;
        // ********************************************************
        public enum TProcessObjectMeasurementMessageType
        {
            ExpertIsDispatched = 1,
            MeasurementIsStored = 2,
        };
        // ********************************************************
        public const short MEASUREMENTTRANSMISSION_DATATYPE_UNKNOWN = 0;
        public const short MEASUREMENTTRANSMISSION_DATATYPE_SAMPLES = 1;
        public const short MEASUREMENTTRANSMISSION_DATATYPE_TELEMETRY = 2;
        // ********************************************************
        public static int CheckResponse(int R)
        {
            if (R >= 0) return R;
            switch (R)
            {
                case errError: throw new System.Exception("ошибка выполнения команды");
                case errUnknownDevice: throw new System.Exception("ошибка выполнения команды - неизвестное устройство");
                case errMeasurementAlreadyExist: throw new System.Exception("ошибка выполнения команды - измерение уже существует (возможно передано повторно)");
                case errServerDeviceIsBusy: throw new System.Exception("ошибка выполнения команды - устройство занято");
                case errAuthenticationIsFailed: throw new System.Exception("ошибка выполнения команды - неверный пароль/пользователь");
                case errOperationIsNotAllowed: throw new System.Exception("ошибка выполнения команды - операция запрещена для данного устройства");
                case errAccessIsDenied: throw new System.Exception("ошибка выполнения команды - доступ запрещен");
            }
            throw new System.Exception("неизвестная ошибка выполнения команды");
        }
    // ********************************************************
    // ********************************************************
    };
}
