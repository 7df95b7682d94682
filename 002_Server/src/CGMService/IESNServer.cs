namespace EvroVio {
    // an ECG interpretation server
    public interface IESNServer {
    }
}
