/*
 * Maps a data coding scheme byte to the payload alphabet and back; USSD reads the cell-broadcast
 * groups below 0x40 and shares the rest of the mapping.
 */
namespace SimNest.Core.Pdu
{
    /// <summary>Data coding scheme handling for SMS and USSD (3GPP TS 23.038).</summary>
    public static class Dcs
    {
        public static SmsEncoding Decode(int dcs)
        {
            int value = dcs & 0xFF;
            if ((value & 0x80) == 0)
            {
                // In the general group, bits 3–2 pick the alphabet: 0x08 gives 2 (UCS-2), 0x04
                // gives 1 (8-bit), and the value 3 falls to GSM-7.
                switch ((value >> 2) & 0x03)
                {
                    case 0x01: return SmsEncoding.Data8Bit;
                    case 0x02: return SmsEncoding.Ucs2;
                    default: return SmsEncoding.Gsm7;
                }
            }
            // In the 0xF0–0xFF group, bit 2 selects 8-bit and otherwise the text is GSM-7.
            if ((value & 0xF0) == 0xF0)
                return (value & 0x04) == 0 ? SmsEncoding.Gsm7 : SmsEncoding.Data8Bit;
            if (value >= 0xE0 && value <= 0xEF) return SmsEncoding.Ucs2;
            return SmsEncoding.Gsm7;
        }

        /// <summary>
        /// USSD uses the cell-broadcast coding groups (3GPP TS 23.038 §5): below 0x40 every value
        /// is a language in GSM 7-bit except 0x11, UCS-2 behind a language prefix; from 0x40 on the
        /// SMS groups apply.
        /// </summary>
        public static SmsEncoding DecodeUssd(int dcs)
        {
            int value = dcs & 0xFF;
            if (value < 0x40) return value == 0x11 ? SmsEncoding.Ucs2 : SmsEncoding.Gsm7;
            return Decode(value);
        }

        /// <summary>
        /// Emits general-group values, which Decode maps back to the same encoding.
        /// </summary>
        public static byte Encode(SmsEncoding encoding)
        {
            switch (encoding)
            {
                case SmsEncoding.Data8Bit: return 0x04;
                case SmsEncoding.Ucs2: return 0x08;
                default: return 0x00;
            }
        }
    }
}
