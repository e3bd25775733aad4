/*
 * Converts strings to and from big-endian two-byte code units for SMS payloads, one UTF-16 unit
 * per pair.
 */
using System;
using System.Text;

namespace SimNest.Core.Pdu
{
    /// <summary>UCS-2 (UTF-16BE) SMS payload codec.</summary>
    public static class Ucs2
    {
        public static byte[] Encode(string text)
        {
            string value = text ?? string.Empty;
            byte[] bytes = new byte[value.Length * 2];
            for (int i = 0; i < value.Length; i++)
            {
                // The high byte comes first, so 'A' (0x0041) becomes 00 41, and a surrogate pair
                // is written as two units.
                bytes[i * 2] = (byte)(value[i] >> 8);
                bytes[i * 2 + 1] = (byte)(value[i] & 0xFF);
            }
            return bytes;
        }

        public static string Decode(byte[] buffer, int offset, int count)
        {
            var sb = new StringBuilder(count / 2);
            int end = Math.Min(buffer.Length, offset + count);
            // A trailing odd byte is skipped, and the range is clamped to the buffer.
            for (int i = offset; i + 1 < end; i += 2)
                sb.Append((char)((buffer[i] << 8) | buffer[i + 1]));
            return sb.ToString();
        }

        public static string Decode(byte[] buffer) => Decode(buffer, 0, buffer.Length);
    }
}
