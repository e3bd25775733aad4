/*
 * Type-of-number values that the address codec tells apart: international (1) and alphanumeric (5).
 */
namespace SimNest.Core.Pdu
{
    public enum AddressType
    {
        International = 1,
        Alphanumeric = 5,
    }
}
