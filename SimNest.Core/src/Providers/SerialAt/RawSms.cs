/*
 * Carries one received message along with the port it arrived on and whatever SIM identifiers are
 * known; those identifiers may be null.
 */
namespace SimNest.Core.Providers.SerialAt;

// 设备收到的一条原始短信(尚未解码成明文正文)
public sealed class RawSms
{
    public string Com { get; set; } = string.Empty;
    public string? Iccid { get; set; }
    public string? Imsi { get; set; }
    public string? Msisdn { get; set; }
    public string Pdu { get; set; } = string.Empty;
    public int StorageIndex { get; set; }
}
