/*
 * Formats a rate in bits per second with one decimal and a unit, dividing by powers of 1024 until
 * the value fits.
 */
using System;

namespace Application.NDI.VPN.UI
{

    public class ConvertToKbMbGb
    {
        public static string ToKbGbTbUnits(double value)
        {
            string[] units = { "bit/s", "Kbit/s", "Mbit/s", "Gbit/s", "Tbit/s", 
                                "SNAPPY FAST bit/s", "CRAZY FAST bit/s", "INSANE FAST bit/s", "STUPID FAST bit/s"};
            
            for (var i = 0; i < units.Length; i++)
            {
                // Example: 1500 fails i=0 and fits i=1, so 1500/1024 ≈ 1.46 becomes "1.5 Kbit/s";
                // exactly 1024 stays "1024 bit/s".
                if(value <= Math.Pow(1024, i + 1))
                {
                    return DigitsAfterDecimal(value / Math.Pow(1024, i), 1) + " " + units[i];
                }
            }
            // Values above 1024^9 are still shown in the last unit.
            return DigitsAfterDecimal(value / Math.Pow(1024, units.Length - 1), 1) + " " + units[units.Length - 1];
        }

        private static string DigitsAfterDecimal(double value, int digitsAfterDecimal = 1)
        {
            return Math.Round(value, digitsAfterDecimal, MidpointRounding.AwayFromZero).ToString();
        }
    }

}
