/*
 * Names two device roles, Ambulance as 0 and Private as 1.
 */
namespace MeasurementDevices {
    public enum TMeasurementDeviceRole {
        Ambulance = 0,
        Private
    }
}
