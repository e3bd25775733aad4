/*
 * Turns user input and device paths into upper-case COMn names and reads the port number back out.
 * Normalize and FromPath both trim their input and return empty for blank input. FromPath takes
 * the trailing digits of a path and passes them to Normalize, and Index reads the same trailing
 * digits as an integer.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace SimNest.Core.Ports
{
    /// <summary>COM-port naming helpers.</summary>
    public static class ComName
    {
        /// <summary>
        /// Matches the last run of digits in the text, allowing trailing whitespace after it; both
        /// Index and FromPath use it.
        /// </summary>
        private static readonly Regex TrailingDigits = new Regex(@"(\d+)\s*$", RegexOptions.CultureInvariant);

        public static string Normalize(string value)
        {
            var text = (value ?? string.Empty).Trim();
            if (text.Length == 0) return string.Empty;
            // Only text that already starts with COM is upper-cased; e.g. " com3 " gives "COM3"
            // and "7" gives "COM7", while any other text is prefixed with COM as it is, in its own
            // case.
            return text.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                ? text.ToUpperInvariant()
                : "COM" + text;
        }

        /// <summary>Numeric port index (the <c>n</c> in COMn), or null.</summary>
        public static int? Index(string com)
        {
            var match = TrailingDigits.Match(com ?? string.Empty);
            // int.Parse throws OverflowException when the digit run is too long for an int.
            return match.Success
                ? int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture)
                : (int?)null;
        }

        /// <summary>
        /// <c>COMn</c> is returned upper-cased; otherwise the trailing number
        /// becomes <c>COMn</c>; the raw value is kept when there is none.
        /// </summary>
        public static string FromPath(string path)
        {
            var text = (path ?? string.Empty).Trim();
            if (text.Length == 0) return string.Empty;
            if (Regex.IsMatch(text, @"^COM\d+$", RegexOptions.IgnoreCase))
            {
                return text.ToUpperInvariant();
            }

            var match = TrailingDigits.Match(text);
            // E.g. "/dev/ttyS12" gives "COM12" via Normalize; a path with no digits is returned
            // trimmed but otherwise unchanged.
            return match.Success ? Normalize(match.Groups[1].Value) : text;
        }
    }
}
