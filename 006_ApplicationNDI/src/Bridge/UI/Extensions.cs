/*
 * String and number helpers: whitespace stripping, and formatting a uint bit rate with a decimal
 * unit suffix rounded to one place. The Kbit and byte variants scale their input to bits, by 1000
 * or 8, before calling the shared ToBandwidthUnit.
 */
using System;
using System.Linq;
using System.Windows.Markup;

namespace Application.NDI.Bridge.Common
{
    internal static class Extensions
    {
        /// <summary>
        /// Remove whitespace characters from <paramref name="input"/> string
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string RemoveWhitespace(this string input)
        {
            return new string(input.ToCharArray()
                .Where(c => !Char.IsWhiteSpace(c))
                .ToArray());
        }

        public static string ToBandwidthUnit(this uint value)
        {
            var unitSuffixTable = new string[] { "bit/s", "Kbit/s", "Mbit/s", "Gbit/s", "Tbit/s",
                "SNAPPY FAST bit/s", "CRAZY FAST bit/s", "INSANE FAST bit/s", "STUPID FAST bit/s"};

            // Picks the first unit whose upper bound 1000^(i+1) is not below the value: 1500 fails
            // 1000 and passes 1000000, giving 1.5 Kbit/s, while exactly 1000 stays 1000 bit/s.
            for (int i = 0; i < unitSuffixTable.Length; i++)
                if (value <= Math.Pow(1000, i + 1))
                    return $"{DigitsAfterDecimal(value / Math.Pow(1000, i))} {unitSuffixTable[i]}";
            return $"{DigitsAfterDecimal(value / Math.Pow(1000, unitSuffixTable.Length - 1))} {unitSuffixTable.Last()}";
        }

        public static string ToBandwidthUnitFromKbits(this uint value)
        {
            value *= 1000; return ToBandwidthUnit(value);
        }

        public static string ToBandwidthUnitFromBytes(this uint value)
        {
            value *= 8; return ToBandwidthUnit(value);
        }

        private static string DigitsAfterDecimal(double value, int digitsAfterDecimal = 1)
        {
            // Rounds halves away from zero, so 2.25 becomes 2.3, and the text follows the current
            // culture.
            return Math.Round(value, digitsAfterDecimal, MidpointRounding.AwayFromZero).ToString();
        }
    }
}
