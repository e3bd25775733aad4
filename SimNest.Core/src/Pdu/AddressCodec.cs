/*
 * Converts SMS addresses between PDU bytes and hex strings. DecodeBcd and EncodeBcd handle the
 * nibble-swapped digit body. Decode and Encode wrap that body with a digit-count octet and a
 * type-of-address octet, while the Smsc pair uses a byte-count length instead. Alphanumeric
 * senders go through Gsm7 packing, with their length counted in semi-octets. Decoders return an
 * SmsAddress that carries the bytes consumed, so the caller can step to the next PDU field.
 */
using System;
using System.Linq;
using System.Text;

namespace SimNest.Core.Pdu
{
    /// <summary>
    /// Address encoding as it appears inside a PDU (not the +CMGS string form):
    /// length (digits, or semi-octets for alphanumeric), type-of-address, and
    /// semi-swapped BCD.
    /// </summary>
    public static class AddressCodec
    {
        /// <summary>
        /// The index is the nibble value: 0–9 map to digits, and 10–14 map to '*', '#', 'a', 'b'
        /// and 'c'. Nibble 15 has no entry and is treated as filler.
        /// </summary>
        private const string BcdDigits = "0123456789*#abc";

        /// <summary>Decodes BCD bytes to a digit string (no type byte).</summary>
        public static string DecodeBcd(byte[] buffer, int offset, int count)
        {
            var sb = new StringBuilder(count * 2);
            // Clamped to the buffer, so a count running past the end reads what exists instead of
            // throwing.
            int end = Math.Min(buffer.Length, offset + count);
            for (int i = offset; i < end; i++)
            {
                // The low nibble is the earlier digit: byte 0x21 yields "12", and byte 0xF5 yields
                // "5" before the filler stops the loop.
                int low = buffer[i] & 0x0F;
                int high = (buffer[i] >> 4) & 0x0F;
                if (low < BcdDigits.Length) sb.Append(BcdDigits[low]);
                if (high == 0x0F) break;                    // filler
                if (high < BcdDigits.Length) sb.Append(BcdDigits[high]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Encodes a digit string as semi-swapped BCD. An odd length is padded with an
        /// F filler, which is not counted in the PDU length octet. Output is uppercase hex.
        /// </summary>
        public static string EncodeBcd(string digits)
        {
            // Example: "12345" becomes "12345F" and then "2143F5", while the caller's length octet
            // still says 5.
            string padded = digits.Length % 2 != 0 ? digits + "F" : digits;
            var sb = new StringBuilder(padded.Length);
            for (int i = 0; i < padded.Length; i += 2)
            {
                sb.Append(padded[i + 1]);   // high nibble = second digit
                sb.Append(padded[i]);       // low nibble = first digit
            }
            return sb.ToString().ToUpperInvariant();
        }

        /// <summary>Parses an address: digit-count length, type-of-address, BCD digits (or GSM-7 text).</summary>
        public static SmsAddress Decode(byte[] buffer, int offset)
        {
            int numberLength = buffer[offset];
            int toa = buffer[offset + 1];
            // Digits pack two per byte, rounded up: 11 digits take 6 bytes, so with the length and
            // TOA octets 8 bytes are consumed.
            int bytes = (numberLength + 1) / 2;
            // Bits 6–4 of the TOA give the type of number and bits 3–0 the numbering plan, so 0x91
            // gives type 1 and plan 1.
            int typeOfNumber = (toa >> 4) & 0x07;
            int numberingPlan = toa & 0x0F;
            int consumed = 2 + bytes;

            if (typeOfNumber == (int)AddressType.Alphanumeric)
            {
                // For alphanumeric addresses the length counts semi-octets of 4 bits over 7-bit
                // characters, so 14 semi-octets give 14*4/7 = 8 septets.
                int septetCount = numberLength * 4 / 7;
                byte[] septets = Gsm7.Unpack(buffer, offset + 2, bytes, septetCount, 0);
                string name = Gsm7.Decode(septets);
                return new SmsAddress(name, typeOfNumber, numberingPlan, consumed);
            }

            string digits = DecodeBcd(buffer, offset + 2, bytes);
            // Keeps the returned number at the declared digit count.
            if (digits.Length > numberLength) digits = digits.Substring(0, numberLength);
            string number = typeOfNumber == (int)AddressType.International ? "+" + digits : digits;
            return new SmsAddress(number, typeOfNumber, numberingPlan, consumed);
        }

        /// <summary>
        /// Encodes a destination address (digit count, type-of-address, BCD). A leading '+'
        /// selects international (0x91). '*' and '#' become the BCD nibbles A and B; other
        /// characters are dropped.
        /// </summary>
        public static string Encode(string number)
        {
            string value = (number ?? string.Empty).Trim();
            bool international = value.StartsWith("+", StringComparison.Ordinal);
            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
                if ((ch >= '0' && ch <= '9') || ch == '*' || ch == '#') sb.Append(ch == '*' ? 'A' : ch == '#' ? 'B' : ch);
            string digits = sb.ToString();
            // Input with no dialable character, including null, is rejected here rather than
            // encoded as an empty address.
            if (digits.Length == 0)
                throw new ArgumentException("号码为空 / empty number", nameof(number));

            int toa = international ? 0x91 : 0x81;
            // Example: "+8613800138000" has 13 digits, so the result starts "0D91" followed by
            // seven BCD bytes.
            return Hex.ToHex((byte)digits.Length) + Hex.ToHex((byte)toa) + EncodeBcd(digits);
        }

        /// <summary>Encodes an alphanumeric sender (GSM-7 packed, TOA 0xD0).</summary>
        public static string EncodeAlphanumeric(string name)
        {
            byte[] septets = Gsm7.Encode(name);
            byte[] packed = Gsm7.Pack(septets, 0);
            // The length is the number of semi-octets the packed septets fill, rounded up: 5
            // septets are 35 bits, and (35+3)/4 = 9.
            return Hex.ToHex((byte)((septets.Length * 7 + 3) / 4)) + Hex.ToHex(0xD0) + Hex.ToHex(packed);
        }

        /// <summary>Parses the SMSC form (its own length octet, 0 meaning none).</summary>
        public static SmsAddress DecodeSmsc(byte[] buffer, int offset)
        {
            int length = buffer[offset];
            // A zero length octet means there is no SMSC, and only that one octet is consumed.
            if (length == 0) return new SmsAddress(string.Empty, 0, 0, 1);
            int toa = buffer[offset + 1];
            string digits = DecodeBcd(buffer, offset + 2, length - 1);
            int typeOfNumber = (toa >> 4) & 0x07;
            string number = typeOfNumber == (int)AddressType.International ? "+" + digits : digits;
            return new SmsAddress(number, typeOfNumber, toa & 0x0F, 1 + length);
        }

        /// <summary>Encodes an SMSC address for prepending to a TPDU.</summary>
        public static string EncodeSmsc(string number)
        {
            string value = number.Trim();
            var sb = new StringBuilder(value.Length);
            foreach (char ch in value)
                if (ch >= '0' && ch <= '9') sb.Append(ch);
            string inner = Hex.ToHex((byte)(value.StartsWith("+", StringComparison.Ordinal) ? 0x91 : 0x81))
                         + EncodeBcd(sb.ToString());
            // Here the length counts octets of TOA plus BCD, not digits: 13 digits give 7 BCD
            // bytes, so inner is 8 bytes and the prefix is "08".
            return Hex.ToHex((byte)(inner.Length / 2)) + inner;
        }
    }
}
