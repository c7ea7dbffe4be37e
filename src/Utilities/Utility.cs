using System;

namespace Encore.Utilities
{
    public static class Utility
    {
        /// <summary>
        /// Cuts the number to the given number of decimal digits, toward zero: 7.39 with 1 digit
        /// gives 7.3 and -7.39 gives -7.3.
        /// </summary>
        public static decimal Truncate(decimal number, int digits)
        {
            decimal scale = (decimal)Math.Pow(10, digits);
            return Math.Truncate(number * scale) / scale;
        }

        public static bool IsNumeric(char c)
        {
            return c >= '0' && c <= '9';
        }
    }
}
