/*
 * Extension method on TMeasurementType that returns true for Cardio5, RR, HolterBP and HolterX2
 * and false for any other value.
 */
namespace EvroVio
{
    //-----------------------------------------------------------------------------
    public static class TMeasurementTypeHelper
    {
        public static bool Expert_KeepProcessing(this TMeasurementType MeasurementType)
        {
            switch (MeasurementType)
            {
                case TMeasurementType.Cardio5:
                case TMeasurementType.RR:
                case TMeasurementType.HolterBP:
                case TMeasurementType.HolterX2:
                    return true;
            }
            return false;
        }
    }
    //-----------------------------------------------------------------------------
}
