/*
 * Compares doubles with a fixed 0.001 tolerance, so 1.0 and 1.0008 count as near, while
 * Greater(1.002, 1.0) holds.
 */
using System;

namespace DalvaNex.Client.Helpers
{
    public static class NumberHelper
    {
        private static readonly Double Epsilon = 0.001;

        public static bool Near(double a, double b) => Math.Abs(a - b) <= Epsilon;
        public static bool NotNear(this double a, double b) => Math.Abs(a - b) > Epsilon;
        public static bool Greater(this double a, double b) => a - b > Epsilon;
        public static bool Less(this double a, double b) => b - a > Epsilon;
    }
}
