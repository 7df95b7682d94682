/*
 * Holds the shared numeric protocol values for the devices server: command codes, reply message
 * kinds, error codes, option bit flags and data type tags, plus two fixed file names. The only
 * logic is CheckResponse, which passes any non-negative integer result through and turns negative
 * error codes into exceptions with a readable message. Values from different groups overlap (0 is
 * cmdNone, errSuccess and resCheckObjectExist), so a number means something only together with the
 * group it is read from.
 */
using System;
using System.Net.Security;

namespace DevicesServer {
    public class DevicesServerDefines {
        public const int DescriptorSize = 4;

        /// <summary>
        /// Command codes 0 through 38 are each used exactly once across the cmd constants below,
        /// with cmdDisconnect written in hex as 0x25 (37) and all of them listed out of numeric
        /// order, so the next unused value is 39.
        /// </summary>
        public const int cmdNone = 0;
        public const int cmdDisconnect = 0x25;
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
        public const int cmdSendObjectFDBMeasurement = 20;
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

        /// <summary>
        /// Explicit int base with values 1 and 2, the same numbers as
        /// resProcessObjectMeasurementDone and resProcessObjectMeasurementMessage, so a raw integer
        /// alone does not show whether it is one of these enum members or one of those constants.
        /// </summary>
        public enum TProcessObjectMeasurementMessageType: int {
            ExpertIsDispatched = 1,
            MeasurementIsStored = 2
        }

        /// <summary>
        /// Reply kinds are not listed in value order: ProcessedWithResult is 9 while
        /// DoneWithNextPortionInterval is 8, so a kind's value cannot be inferred from its position
        /// here.
        /// </summary>
        public const int resProcessObjectMeasurementDone = 1;	// сообщение с информацией о завершении обработки
        public const int resProcessObjectMeasurementMessage = 2;	// сообщение с простым текстом
        public const int resProcessObjectMeasurementError = 3;	// сообщение об ошибке
        public const int resProcessObjectMeasurementTypedMessage = 4;	// сообщение с информацией о типе обработки
        public const int resProcessObjectMeasurementTypedError = 5;	// сообщение об ошибке обработки
        public const int resProcessObjectMeasurementProcessed = 6;  // сообщение об обработанном измерении
        public const int resProcessObjectMeasurementProcessedWithNextPortionInterval = 7;  // сообщение об обработанном измерении (нужно обработать следующую порцию через указанный интервал)
        public const int resProcessObjectMeasurementProcessedWithResult = 9;  // сообщение об обработанном измерении с результатом
        public const int resProcessObjectMeasurementDoneWithNextPortionInterval = 8;  // измерение обработано полностью, указанном интервале

        public const int resCheckObjectExist = 0; // проверка наличия объекта

        /// <summary>
        /// Success is 0 and every error is negative, which is the split CheckResponse relies on;
        /// any non-negative value, not only errSuccess, passes as success there.
        /// </summary>
        public const int errSuccess = 0;
        public const int errError = -1;
        public const int errUnknownDevice = -10;
        public const int errMeasurementAlreadyExist = -11;
        public const int errServerDeviceIsBusy = -12;
        public const int errAuthenticationIsFailed = -13;
        public const int errOperationIsNotAllowed = -14;
        public const int errAccessIsDenied = -15;
        public const int errFileIsNotFound = -16;
        public const int errDeviceIsBlocked = -17;
        public const int errDeviceAccountIsTooLow = -18;
        public const int errMeasurementProcessIsNotFound = -19;
        public const int errMeasurementProcessIsNotCancelled = -20;
        public const int errInactiveDevice = -21;

        /// <summary>
        /// Fixed file names for a measurement's plain-text message and its error text, differing
        /// only in the .msg and .err extensions.
        /// </summary>
        public const String MeasurementMessageFileName = "Text.msg";
        public const String MeasurementErrorFileName = "Text.err";

        /// <summary>
        /// Returns R unchanged when it is zero or positive, so a count of 5 comes back as 5;
        /// otherwise it throws a plain Exception with a Russian message. Only -1 and -10 to -15 get
        /// a specific text. Codes -16 to -21 (errFileIsNotFound through errInactiveDevice) and any
        /// other negative value, such as -2, reach the default branch and give the generic
        /// unknown-error text.
        /// </summary>
        public static int CheckResponse(int R) {
            if (R >= 0) return R;

            switch (R) {
                case errError:
                    throw new Exception(@"ошибка выполнения команды");
                case errUnknownDevice:
                    throw new Exception(@"ошибка выполнения команды - неизвестное устройство");
                case errMeasurementAlreadyExist:
                    throw new Exception(@"ошибка выполнения команды - измерение уже существует (возможно передано повторно)");
                case errServerDeviceIsBusy:
                    throw new Exception(@"ошибка выполнения команды - устройство занято");
                case errAuthenticationIsFailed:
                    throw new Exception(@"ошибка выполнения команды - неверный пароль/пользователь");
                case errOperationIsNotAllowed:
                    throw new Exception(@"ошибка выполнения команды - операция запрещена для данного устройства");
                case errAccessIsDenied:
                    throw new Exception(@"ошибка выполнения команды - доступ запрещен");
                default:
                    throw new Exception(@"неизвестная ошибка выполнения команды");
            }
        }


        /// <summary>
        /// Option for whole-measurement processing; it has the same value 1 as
        /// PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_IGNOREPROCESSED below.
        /// </summary>
        public const int PROCESS_OBJECT_MEASUREMENT_OPTION_IGNOREPROCESSED = 1; // игнрорировать ранее обработанное


        /// <summary>
        /// Portion options are distinct powers of two that combine with bitwise OR. A last portion
        /// that also carries a header is FINALPORTION | WITHHEADER = 4 + 8 = 12, and a single flag
        /// is tested with (Options &amp; flag) != 0.
        /// </summary>
        public const int PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_IGNOREPROCESSED = 1; // игнрорировать ранее обработанное
        public const int PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_REQUESTTOPROCESS = 2; // требуетсся обработать
        public const int PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_FINALPORTION = 4; // последняя порция
        public const int PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_WITHHEADER = 8; // порция содержит заголовочную информацию
        public const int PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_STITCH = 16; // делать прошивку 16/1024
        public const int PROCESS_OBJECT_MEASUREMENT_PORTION_OPTION_NEEDMEASUREMENTID = 32; // требуется в ответе знать идентификатор измерения

        /// <summary>
        /// Data type tags are declared short, so they are 16-bit values wherever they are written
        /// or compared, and 0 marks an unknown type.
        /// </summary>
        public const short MEASUREMENTTRANSMISSION_DATATYPE_UNKNOWN = 0; // неизвестный тип
        public const short MEASUREMENTTRANSMISSION_DATATYPE_SAMPLES = 1; // отсчеты
        public const short MEASUREMENTTRANSMISSION_DATATYPE_TELEMETRY = 2; // телеметрия

    }
}
