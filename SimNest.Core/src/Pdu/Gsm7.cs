/*
 * Converts text to and from GSM 7-bit septets and packs those septets into octets. Encode looks
 * each character up in reverse indexes: first the basic table, then the extension table (written
 * as the escape septet followed by a code), then the fold table, and otherwise it writes '?'. Cost
 * and CanEncode use the same lookup order to size text before it is encoded. Decode reads the
 * tables forward. Pack and Unpack move septets into and out of a bit stream, and FillBits gives
 * the padding a header placed before the septets needs.
 */
using System.Collections.Generic;
using System.Text;

namespace SimNest.Core.Pdu
{
    /// <summary>
    /// GSM 7-bit default alphabet codec.
    /// </summary>
    public static class Gsm7
    {
        /// <summary>GSM 03.38 basic character set, positions 0..127.</summary>
        public const string Basic =
            "@£$¥èéùìòÇ\nØø\rÅåΔ_ΦΓΛΩΠΨΣΘΞ\u001BÆæßÉ !\"#¤%&'()*+,-./0123456789:;<=>?¡ABCDEFGHIJKLMNOPQRSTUVWXYZÄÖÑÜ§¿abcdefghijklmnopqrstuvwxyzäöñüà";

        /// <summary>Escape position in the basic table; extensions follow it.</summary>
        public const int Esc = 0x1B;

        /// <summary>
        /// Keyed by the septet that follows Esc; Decode reads it directly, and BuildExtensionIndex
        /// inverts it for encoding.
        /// </summary>
        public static readonly IReadOnlyDictionary<int, char> Extension = new Dictionary<int, char>
        {
            { 0x0A, '\f' },
            { 0x14, '^' },
            { 0x28, '{' },
            { 0x29, '}' },
            { 0x2F, '\\' },
            { 0x3C, '[' },
            { 0x3D, '~' },
            { 0x3E, ']' },
            { 0x40, '|' },
            { 0x65, '€' },
        };

        /// <summary>
        /// Static field initializers run in textual order, so these indexes can only be built
        /// because Basic is a const and Extension is declared above.
        /// </summary>
        private static readonly Dictionary<char, int> BasicIndex = BuildBasicIndex();
        private static readonly Dictionary<char, int> ExtensionIndex = BuildExtensionIndex();

        /// <summary>Common typographic characters that fold to an ASCII cost-1 equivalent.</summary>
        private static readonly Dictionary<char, int> Fallback = new Dictionary<char, int>
        {
            { 'ç', 0x09 },
            { '`', 0x27 },
            { '´', 0x27 },
            { '‘', 0x27 },
            { '’', 0x27 },
            { '“', 0x22 },
            { '”', 0x22 },
            { '–', 0x2D },
            { '—', 0x2D },
            { '…', 0x2E },
            { '\u00A0', 0x20 },
        };

        private static Dictionary<char, int> BuildBasicIndex()
        {
            var index = new Dictionary<char, int>();
            for (var i = 0; i < Basic.Length; i++)
            {
                index[Basic[i]] = i;
            }

            // The escape position must never be emitted as a plain character, so it is removed
            // from the reverse index; Decode still treats that septet as the escape.
            index.Remove((char)Esc);
            return index;
        }

        private static Dictionary<char, int> BuildExtensionIndex()
        {
            var index = new Dictionary<char, int>();
            foreach (var kv in Extension)
            {
                index[kv.Value] = kv.Key;
            }

            return index;
        }

        /// <summary>Septet cost of one character: 1, 2 (escaped), fold-fallback, or 0 (unencodable).</summary>
        public static int Cost(char ch)
        {
            // Checking the basic table first means a character found there always costs 1, even if
            // another table also lists it.
            if (BasicIndex.ContainsKey(ch))
            {
                return 1;
            }

            if (ExtensionIndex.ContainsKey(ch))
            {
                return 2;
            }

            // Fallback characters cost 1 because each folds to a single basic septet; 0 marks a
            // character that cannot be encoded, which CanEncode uses to push the caller towards
            // UCS-2.
            return Fallback.ContainsKey(ch) ? 1 : 0;
        }

        public static bool CanEncode(string text)
        {
            // Null or empty text counts as encodable, so an empty body is planned as GSM 7-bit.
            if (string.IsNullOrEmpty(text))
            {
                return true;
            }

            foreach (var ch in text)
            {
                if (Cost(ch) == 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>Encode to septets; characters outside the alphabet become '?'.</summary>
        public static byte[] Encode(string text)
        {
            var input = text ?? string.Empty;
            // The spare capacity absorbs a few escape pairs, which take two septets each.
            var septets = new List<byte>(input.Length + 8);

            foreach (var ch in input)
            {
                int basicCode;
                if (BasicIndex.TryGetValue(ch, out basicCode))
                {
                    septets.Add((byte)basicCode);
                    continue;
                }

                int escapedCode;
                if (ExtensionIndex.TryGetValue(ch, out escapedCode))
                {
                    septets.Add((byte)Esc);
                    septets.Add((byte)escapedCode);
                    continue;
                }

                int folded;
                if (Fallback.TryGetValue(ch, out folded))
                {
                    septets.Add((byte)folded);
                    continue;
                }

                // Reached only for characters that Cost rates 0; a surrogate pair becomes two '?'
                // septets because each of its halves is handled separately.
                septets.Add((byte)'?');
            }

            return septets.ToArray();
        }

        /// <summary>Decode septets; a trailing escape with no code is dropped.</summary>
        public static string Decode(IReadOnlyList<byte> septets)
        {
            var sb = new StringBuilder(septets.Count);
            for (var i = 0; i < septets.Count; i++)
            {
                // Masking to 7 bits keeps the index below 128.
                var s = septets[i] & 0x7F;
                if (s == Esc)
                {
                    i++;
                    if (i >= septets.Count)
                    {
                        break;
                    }

                    char mapped;
                    // An escape code missing from Extension decodes as a space rather than
                    // failing.
                    sb.Append(Extension.TryGetValue(septets[i] & 0x7F, out mapped) ? mapped : ' ');
                    continue;
                }

                sb.Append(Basic[s]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Pack septets into octets LSB-first (SMS is little-endian within an
        /// octet). <paramref name="fillBits"/> reserves leading padding ahead of
        /// a UDH so the user data stays septet-aligned.
        /// </summary>
        public static byte[] Pack(IReadOnlyList<byte> septets, int fillBits = 0)
        {
            // The buffer holds fillBits plus 7 bits per septet, rounded up to whole octets; e.g. 3
            // septets with no fill take 21 bits, so 3 octets, and 160 septets take 140 octets.
            var output = new byte[(fillBits + septets.Count * 7 + 7) / 8];
            var bit = fillBits;
            foreach (var septet in septets)
            {
                for (var i = 0; i < 7; i++)
                {
                    if (((septet >> i) & 1) != 0)
                    {
                        // Stream bit n lands in octet n/8 at bit position n%8, so each septet is
                        // written low bit first and can straddle two octets.
                        output[bit >> 3] |= (byte)(1 << (bit & 7));
                    }

                    bit++;
                }
            }

            return output;
        }

        /// <summary>Unpack septets from the <paramref name="count"/>-byte window at <paramref name="offset"/>.</summary>
        public static byte[] Unpack(byte[] buffer, int offset, int count, int septetCount, int fillBits = 0)
        {
            // A negative septetCount yields an empty array.
            var output = new byte[System.Math.Max(0, septetCount)];
            var bit = fillBits;
            var end = System.Math.Min(buffer.Length, offset + count);

            for (var n = 0; n < output.Length; n++)
            {
                var value = 0;
                for (var i = 0; i < 7; i++)
                {
                    var index = offset + (bit >> 3);
                    // Bits read past the window or the buffer end count as zero instead of
                    // throwing, so a truncated body decodes with trailing zero septets.
                    var octet = index < offset || index >= end ? 0 : buffer[index];
                    if (((octet >> (bit & 7)) & 1) != 0)
                    {
                        value |= 1 << i;
                    }

                    bit++;
                }

                output[n] = (byte)value;
            }

            return output;
        }

        public static byte[] Unpack(byte[] buffer, int septetCount, int fillBits = 0)
        {
            return Unpack(buffer, 0, buffer.Length, septetCount, fillBits);
        }

        /// <summary>Padding needed so a UDH ahead of GSM 7-bit data is septet-aligned.</summary>
        public static int FillBits(int udhOctets)
        {
            // The header's bits are padded up to the next multiple of 7; e.g. a 6-octet header (48
            // bits) gives (7 - 48 % 7) % 7 = 1 fill bit, which makes 49 bits, or 7 septets.
            return udhOctets == 0 ? 0 : (7 - ((udhOctets * 8) % 7)) % 7;
        }
    }
}
