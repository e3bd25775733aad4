/*
 * Parses a user-data header into its IEI/length/value elements and pulls out the concatenation
 * reference, part count and part number; it also builds the concatenation element for sending.
 * UdhElement and ConcatInfo are immutable results collected into UdhInfo.
 */
using System.Collections.Generic;

namespace SimNest.Core.Pdu
{
    /// <summary>One user-data header element.</summary>
    public sealed class UdhElement
    {
        public UdhElement(int iei, byte[] data)
        {
            Iei = iei;
            Data = data;
        }

        public int Iei { get; }
        public byte[] Data { get; }
    }

    /// <summary>Concatenation info from a user-data header (8- or 16-bit reference).</summary>
    public sealed class ConcatInfo
    {
        public ConcatInfo(int reference, int total, int sequence, int bits)
        {
            Reference = reference;
            Total = total;
            Sequence = sequence;
            Bits = bits;
        }

        public int Reference { get; }
        public int Total { get; }
        public int Sequence { get; }
        /// <summary>
        /// Either 8 or 16, the width of Reference as carried in the header.
        /// </summary>
        public int Bits { get; }
    }

    public sealed class UdhInfo
    {
        public UdhInfo(IReadOnlyList<UdhElement> elements, ConcatInfo? concat)
        {
            Elements = elements;
            Concat = concat;
        }

        public IReadOnlyList<UdhElement> Elements { get; }
        /// <summary>
        /// Null when no concatenation element was found or when the element was too short.
        /// </summary>
        public ConcatInfo? Concat { get; }
    }

    public static class Udh
    {
        /// <summary>
        /// Walk the IEI/length/value chain, collecting every element and the
        /// concatenation info (IEI 00 or 08).
        /// </summary>
        public static UdhInfo Decode(byte[] buffer, int offset, int count)
        {
            var elements = new List<UdhElement>();
            ConcatInfo? concat = null;
            int end = System.Math.Min(buffer.Length, offset + count);
            int i = offset;
            // Two bytes must remain to read an IEI and its length, so a single stray byte ends the
            // walk.
            while (i + 1 < end)
            {
                int iei = buffer[i];
                int ielLen = buffer[i + 1];
                int dataOffset = i + 2;
                // Clamped so that a declared length past the end yields only the bytes that exist,
                // never a negative size.
                int dataLen = System.Math.Max(0, System.Math.Min(ielLen, end - dataOffset));
                var data = new byte[dataLen];
                System.Array.Copy(buffer, dataOffset, data, 0, dataLen);
                elements.Add(new UdhElement(iei, data));

                // If several concatenation elements appear, the last one wins. Example: 00 03 2A
                // 02 01 gives reference 0x2A, part 1 of 2.
                if (iei == 0x00 && dataLen >= 3)
                    concat = new ConcatInfo(data[0], data[1], data[2], 8);
                else if (iei == 0x08 && dataLen >= 4)
                    concat = new ConcatInfo((data[0] << 8) | data[1], data[2], data[3], 16);

                // Advances by the declared length, so a truncated final element pushes i past end
                // and stops the loop.
                i += 2 + ielLen;
            }
            return new UdhInfo(elements, concat);
        }

        public static byte[] EncodeConcat(int reference, int total, int sequence, int bits)
        {
            // The reference is written high byte first: reference 0x1234 gives 08 04 12 34, then
            // total and sequence. Any bits value other than 16 yields the 8-bit form, which keeps
            // only the low byte of the reference.
            if (bits == 16)
                return new byte[] { 0x08, 0x04, (byte)((reference >> 8) & 0xFF), (byte)(reference & 0xFF), (byte)total, (byte)sequence };
            return new byte[] { 0x00, 0x03, (byte)(reference & 0xFF), (byte)total, (byte)sequence };
        }
    }
}
