/*
 * The three data coding schemes a short message body can use.
 */
namespace SimNest.Core.Pdu
{
    public enum SmsEncoding
    {
        Gsm7,
        Data8Bit,
        Ucs2,
    }
}
