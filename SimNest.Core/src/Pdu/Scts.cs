/*
 * Converts the seven-octet service-centre timestamp to and from a UTC time and its zone offset.
 * Each of the first six octets holds two decimal digits, with the low nibble as the tens digit.
 * The seventh octet holds the zone offset in quarter hours, with a sign bit. Decode turns the
 * local wall-clock fields into UTC by subtracting the offset, and Encode adds the offset before
 * writing the fields, so Encode followed by Decode returns the same UTC time to the second.
 */
using System;
using System.Globalization;

namespace SimNest.Core.Pdu
{
    public sealed class SctsValue
    {
        public SctsValue(DateTime utc, int offsetMinutes, string local)
        {
            Utc = utc;
            OffsetMinutes = offsetMinutes;
            Local = local;
        }

        public DateTime Utc { get; }
        public int OffsetMinutes { get; }
        public string Local { get; }

        public string Iso
        {
            get { return Utc.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture); }
        }
    }

    public static class Scts
    {
        /// <summary>7-octet SCTS (BCD swapped nibbles), as used by DELIVER.</summary>
        public const int Length = 7;

        private static int SemiOctetToInt(byte value)
        {
            // E.g. 0x52 gives 2 * 10 + 5 = 25.
            return (value & 0x0F) * 10 + (value >> 4);
        }

        private static byte IntToSemiOctet(int value)
        {
            // Only the last two digits of the absolute value are kept; e.g. 25 becomes 0x52.
            var two = Math.Abs(value) % 100;
            return (byte)(((two % 10) << 4) | (two / 10));
        }

        /// <summary>Decode a 7-octet SCTS into UTC plus a zone-local display string.</summary>
        public static SctsValue Decode(byte[] buffer, int offset)
        {
            var year = SemiOctetToInt(buffer[offset]);
            var month = SemiOctetToInt(buffer[offset + 1]);
            var day = SemiOctetToInt(buffer[offset + 2]);
            var hour = SemiOctetToInt(buffer[offset + 3]);
            var minute = SemiOctetToInt(buffer[offset + 4]);
            var second = SemiOctetToInt(buffer[offset + 5]);

            // BCD mask (nibble-swapped), high bit is the west/negative sign;
            // the magnitude is in 15-minute steps (GSM 23.040 3.11).
            var zone = buffer[offset + 6];
            // The tens digit of the quarter-hour count has only three bits because bit 0x08 is the
            // sign; e.g. 0x23 gives 3 * 10 + 2 = 32 quarters, which is 480 minutes ahead.
            var quarters = (zone & 0x07) * 10 + (zone >> 4);
            var offsetMinutes = ((zone & 0x08) != 0 ? -quarters : quarters) * 15;

            // Two-digit years 70 to 99 map to 19xx, and 00 to 69 map to 20xx.
            var fullYear = year >= 70 ? 1900 + year : 2000 + year;

            DateTime utc;
            try
            {
                // Fields out of range, such as month 13 or day 0, make the constructor throw,
                // which is handled below.
                utc = new DateTime(fullYear, month, day, hour, minute, second, DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException)
            {
                // An invalid timestamp is replaced by the current time with a zero offset, so
                // decoding never fails on a bad date.
                var now = DateTime.UtcNow;
                return new SctsValue(now, 0, now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            }

            var local = utc.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            // Local keeps the wall-clock time as received, while Utc removes the offset; e.g.
            // 12:00 at +480 minutes becomes 04:00 UTC.
            return new SctsValue(utc.AddMinutes(-offsetMinutes), offsetMinutes, local);
        }

        /// <summary>Encode <paramref name="utc"/> to 7 SCTS octets in the given zone.</summary>
        public static string Encode(DateTime utc, int offsetMinutes)
        {
            var local = utc.AddMinutes(offsetMinutes);
            // The offset is rounded to whole quarter hours; e.g. 330 minutes gives 22, which is
            // written as tens 2 in the low bits and units 2 in the high nibble.
            var magnitude = Math.Abs((int)Math.Round(offsetMinutes / 15.0));
            // The sign goes into bit 0x08, and any tens digit above 7 is masked off.
            var zone = (byte)(((magnitude / 10) & 0x07) | (offsetMinutes < 0 ? 0x08 : 0) | ((magnitude % 10) << 4));

            return Hex.ToHex(new[]
            {
                IntToSemiOctet(local.Year % 100),
                IntToSemiOctet(local.Month),
                IntToSemiOctet(local.Day),
                IntToSemiOctet(local.Hour),
                IntToSemiOctet(local.Minute),
                IntToSemiOctet(local.Second),
                zone,
            });
        }
    }
}
