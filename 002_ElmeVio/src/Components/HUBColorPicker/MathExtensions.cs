/*
 * Clamps double, byte and int values into inclusive ranges, and scales a value from one span of
 * numbers to another.
 */
using System;
using System.Linq;

namespace ElmeVio.Components.HUBColorPicker
{
    public static class KeepInRangeExtensions
    {
        public static double EnsureRange(this double input, double max) => EnsureRange(input, 0, max);

        public static double EnsureRange(this double input, double min, double max)
            => Math.Max(min, Math.Min(max, input));

        public static byte EnsureRange(this byte input, byte max) => EnsureRange(input, (byte)0, max);

        public static byte EnsureRange(this byte input, byte min, byte max)
            => Math.Max(min, Math.Min(max, input));

        /// <summary>
        /// Clamps before casting, so 300 becomes 255 and -5 becomes 0 instead of wrapping around.
        /// </summary>
        public static byte EnsureRangeToByte(this int input) => (byte)input.EnsureRange(0, 255);

        public static int EnsureRange(this int input, int max) => EnsureRange(input, 0, max);

        public static int EnsureRange(this int input, int min, int max)
            => Math.Max(min, Math.Min(max, input));
    }

    public static class MathExtensions
    {
        /// <summary>
        /// Scales by the ratio of the two span widths: Map(0, 255, 0, 100, 51) gives 51 / 255 * 100
        /// = 20; equal source bounds divide by zero and give infinity or NaN.
        /// </summary>
        public static double Map(double sourceMin, double sourceMax, double targetMin, double targetMax, double value)
        {
            return value / (sourceMax - sourceMin) * (targetMax - targetMin);
        }
    }
}
