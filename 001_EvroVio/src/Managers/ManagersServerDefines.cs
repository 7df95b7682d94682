/*
 * Defines the integer message codes used with a manager and a check that turns negative codes into
 * exceptions. Positive values name requests and replies, and negative values name error
 * conditions, so CheckMessage only needs to test the sign of a received code.
 */
using System;
using System.Linq;

namespace ManagersServer
{
    public class ManagersServerDefines
    {
        /// <summary>
        /// Byte width of an int, which is always 4 in C#.
        /// </summary>
        public const int DescriptorSize = sizeof(int);

        public const int mesOK = 1;
        public const int mesCancel = 2;

        public const int mesLoginManager = 3;
        public const int mesLogoutManager = 4;

        public const int mesRegisterDevice = 5;
        public const int mesUnregisterDevice = 6;
        /// <summary>
        /// Codes are not numbered in group order: the modify codes come after the list codes, so
        /// they must be matched by value.
        /// </summary>
        public const int mesModifyDevice = 17;

        public const int mesRegisterExpert = 7;
        public const int mesUnregisterExpert = 8;
        public const int mesModifyExpert = 18;

        public const int mesGetExpertDayLogData = 9;
        public const int mesGetExpertsList = 10;
        public const int mesGetExpertsList1 = 15;


        public const int mesGetDeviceDayLogData = 11;
        public const int mesGetDeviceList = 12;
        public const int mesGetDeviceList1 = 16;
        public const int mesGetZoneTree = 13;

        public const int mesRegisterProcessor = 19;
        public const int mesUnregisterProcessor = 20;
        public const int mesModifyProcessor = 21;

        public const int mesStartProcessor = 22;
        public const int mesStopProcessor = 23;

        public const int mesGetProcessors = 24;
        public const int mesModifyProcessors = 25;

        /// <summary>
        /// Every error code is negative, which is what CheckMessage tests for.
        /// </summary>
        public const int mesError = -1;
        public const int mesUnknownMessageError = -2;
        public const int mesManagerIsNotFoundError = -3;
        public const int mesManagerIsNotAutorizedError = -4;
        public const int mesObjectIsNotFoundError = -5;
        public const int mesDayLogIsNotFound = -6;

        public static void CheckMessage(int Message)
        {
            // Zero and positive codes return silently; for example -3 throws with "errorcode: -3".
            if (Message < 0)
                throw new Exception("Error message is received from Manager, errorcode: " + Message.ToString());
        }
    }
}
