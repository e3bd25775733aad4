/*
 * Converts between bytes and upper-case hexadecimal text for building and parsing PDU strings.
 * ToBytes first strips every character that is not a hex digit, so spaces and separators in the
 * input are ignored, and then parses the remaining digits in pairs. FromHexDigit relies on Clean
 * having left only hex digits. IsHex is stricter: it validates raw text without cleaning it.
 */
using System;
using System.Text;

namespace SimNest.Core.Pdu
{
    public static class Hex
    {
        public static string ToHex(byte value)
        {
            // X2 gives two upper-case digits with zero padding, e.g. 10 gives "0A".
            return value.ToString("X2");
        }

        public static string ToHex(byte[] bytes, int offset, int count)
        {
            // There is no range check beyond array indexing; an offset plus count that runs past
            // the end throws IndexOutOfRangeException.
            var sb = new StringBuilder(count * 2);
            for (var i = 0; i < count; i++)
            {
                sb.Append(bytes[offset + i].ToString("X2"));
            }

            return sb.ToString();
        }

        public static string ToHex(byte[] bytes)
        {
            return ToHex(bytes, 0, bytes.Length);
        }

        public static byte[] ToBytes(string hex)
        {
            var clean = Clean(hex);
            // The length is checked after cleaning, so "0A B" cleans to three digits and throws,
            // while "0A 1B" parses to two bytes.
            if (clean.Length % 2 != 0)
            {
                throw new FormatException("PDU 长度不是偶数 / odd-length PDU hex (" + clean.Length + ")");
            }

            var output = new byte[clean.Length / 2];
            for (var i = 0; i < output.Length; i++)
            {
                output[i] = (byte)((FromHexDigit(clean[i * 2]) << 4) | FromHexDigit(clean[i * 2 + 1]));
            }

            return output;
        }

        public static bool IsHex(string text)
        {
            // Unlike ToBytes, this rejects empty input and any character that is not a hex digit,
            // and it does not require an even length.
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            foreach (var ch in text)
            {
                var isDigit = ch >= '0' && ch <= '9';
                var isLower = ch >= 'a' && ch <= 'f';
                var isUpper = ch >= 'A' && ch <= 'F';
                if (!isDigit && !isLower && !isUpper)
                {
                    return false;
                }
            }

            return true;
        }

        private static string Clean(string hex)
        {
            if (string.IsNullOrEmpty(hex))
            {
                return string.Empty;
            }

            var sb = new StringBuilder(hex.Length);
            foreach (var ch in hex)
            {
                var isDigit = ch >= '0' && ch <= '9';
                var isLower = ch >= 'a' && ch <= 'f';
                var isUpper = ch >= 'A' && ch <= 'F';
                if (isDigit || isLower || isUpper)
                {
                    sb.Append(ch);
                }
            }

            return sb.ToString();
        }

        private static int FromHexDigit(char ch)
        {
            if (ch >= '0' && ch <= '9')
            {
                return ch - '0';
            }

            if (ch >= 'a' && ch <= 'f')
            {
                return ch - 'a' + 10;
            }

            // Only upper-case A to F can reach this line, because Clean has already removed every
            // other character.
            return (ch - 'A') + 10;
        }
    }
}
