/*
 * Kinds a decoded PDU can have, with Unknown for type bits that match none of them.
 */
namespace SimNest.Core.Pdu
{
    public enum PduType
    {
        Deliver,
        Submit,
        StatusReport,
        /// <summary>
        /// 类型位不认识。
        /// </summary>
        Unknown,
    }
}
