/*
 * Renders a long as text in any base from 2 to 36 through composite formatting. GetFormat returns
 * this object only when asked for an ICustomFormatter, and Format takes the base from the format
 * string after its first two characters, so "Ra36" gives base 36. The argument must be a boxed
 * long, because unboxing another type to long throws.
 */
using System;
using System.Text;

namespace DorlaRex.Api
{
    /// <summary>
    /// Formats a long in the radix (2 to 36) named by a format such as "Ra36".
    /// </summary>
    public class AnyRadix : IFormatProvider, ICustomFormatter
    {
        private const string DIGITS = "0123456789abcdefghijklmnopqrstuvwxyz";

        public object GetFormat(Type formatType)
        {
            return formatType == typeof(ICustomFormatter) ? this : null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            int radix = int.Parse(format.Substring(2));
            long value = (long)arg;
            // Negatives are made positive without overflow: for long.MinValue, -(value + 1) is
            // long.MaxValue, and adding 1 as ulong gives 2^63.
            ulong magnitude = value < 0 ? (ulong)(-(value + 1)) + 1 : (ulong)value;
            StringBuilder sb = new StringBuilder();
            // Digits are inserted at the front, least significant first, and the do-while always
            // writes at least one digit, so 0 gives "0". For example, 255 in base 16 gives 255 %
            // 16 = 15, which is 'f', then 15 % 16 = 15, so the result is "ff".
            do
            {
                sb.Insert(0, DIGITS[(int)(magnitude % (ulong)radix)]);
                magnitude /= (ulong)radix;
            } while (magnitude > 0);
            if (value < 0)
            {
                sb.Insert(0, '-');
            }
            return sb.ToString();
        }
    }
}
