using System;

namespace EvroVio {
    public class CancelException : Exception {
        public CancelException(string Message) : base(Message) {
        }
    }

    public enum TMeasurementType {
        Standard = 0,
        Holter = 1,
        Cardio5,
        RR,
        HolterBP,
        HolterX2
    }

    public enum TMeasurementOrderStatus {
        Completed = 2
    }

    // an order of the billing for one measurement
    public class TBillingOrder {
        public int OrderID = 0;
    }

    // an expert that a device may order, with its price
    public class TDeviceExpertOrder {
        public string ExpertID = "";
        public double OrderCast = 0;
        public string Description = "";
        public int OrderID = 0;
    }
}
