/*
 * Holds one decoded phone or SMSC address: its text, its type-of-number and numbering-plan values,
 * and the number of octets it took, which decoders add to their read offset.
 */
namespace SimNest.Core.Pdu
{
    public sealed class SmsAddress
    {
        public SmsAddress(string text, int ton, int npi, int bytes)
        {
            Text = text;
            Ton = ton;
            Npi = npi;
            Bytes = bytes;
        }

        public string Text { get; }
        public int Ton { get; }
        public int Npi { get; }

        /// <summary>Octets consumed from the PDU, length byte included.</summary>
        public int Bytes { get; }

        public bool IsAlphanumeric
        {
            // A type-of-number of 5 marks an alphanumeric sender.
            get { return Ton == (int)AddressType.Alphanumeric; }
        }
    }
}
