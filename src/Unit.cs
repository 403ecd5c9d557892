using System;
using System.Globalization;

namespace Unit
{
    class UnitConversion
    {
        public enum UnitType { Frequency }

        private static string[] FrequencyUnit = { "Hz", "kHz", "MHz", "GHz" };

        // The unit that shows the value as at least 1 and under 1000 (Hz below 1, GHz from 1000 GHz on).
        public static string ReturnPerfertUnit(UnitType unitType, double value)
        {
            int unitIndex = 0;
            while (unitIndex < FrequencyUnit.Length - 1 && Math.Abs(value) >= 1000)
            {
                value = value / 1000;
                unitIndex++;
            }
            return FrequencyUnit[unitIndex];
        }

        // The value in that unit with up to three decimals, e.g. 30000 and "kHz" give "30".
        public static string ReturnValueWithUnit(double value, string unit)
        {
            double unitValue = Math.Pow(1000, Array.IndexOf(FrequencyUnit, unit));
            return (value / unitValue).ToString("0.###", CultureInfo.InvariantCulture);
        }
    }
}
