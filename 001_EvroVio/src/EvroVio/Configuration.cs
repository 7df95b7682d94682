/*
 * Decides which measurement types need further expert processing: EchoCG, WatchECG, HolterBP and
 * HolterX2 give true, and every other type gives false.
 */
using Utils;

namespace EvroVio
{
    public class TMeasurementTypeHelper
    {
        public static bool Expert_KeepProcessing(TMeasurementType MeasurementType)
        {
            switch (MeasurementType)
            {
                case TMeasurementType.EchoCG:
                case TMeasurementType.WatchECG:
                case TMeasurementType.HolterBP:
                case TMeasurementType.HolterX2: 
                    return true;
                default:
                    return false;
            }
        }
    }
}
