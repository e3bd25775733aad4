/*
 * PDU rules: a SMS-DELIVER built by PduCodec.EncodeDeliver decodes back to the same sender, body,
 * alphabet, timestamp and concatenation header, PlanSegments splits bodies at the 160/153
 * GSM 7-bit and 70/67 UCS-2 limits, and BuildSubmitPdus keeps each segment's user data within 140
 * octets with either concatenation header.
 */
using System.Linq;
using SimNest.Core.Pdu;
using Xunit;

namespace SimNest.Tests;

public class PduTests
{
    [Theory]
    // GSM 7-bit with an escaped extension character, numeric sender and an SMSC in front.
    [InlineData("+8613800138000", false, "Hi @£ {x} €5", SmsEncoding.Gsm7, "+8613800200500", 480, 0, 0, 0, 0, null)]
    // UCS-2 body in a western time zone.
    [InlineData("10086", false, "你好，世界", SmsEncoding.Ucs2, null, -300, 0, 0, 0, 0, null)]
    // Alphanumeric sender (TOA 0xD0, length in semi-octets).
    [InlineData("SimNest", true, "code 1234", SmsEncoding.Gsm7, null, 480, 0, 0, 0, 0, null)]
    // 8-bit concatenation header ahead of GSM 7-bit text: UDL 22 septets (7 for the header), one
    // fill bit, then the packed text (computed independently per 3GPP 23.040).
    [InlineData("10086", false, "part two [ok]", SmsEncoding.Gsm7, null, 480, 0x2A, 3, 2, 8,
        "160500032A0302E061391D44BFBF411BDE7BBDF101")]
    // 16-bit concatenation header ahead of UCS-2 text.
    [InlineData("10086", false, "第三段", SmsEncoding.Ucs2, null, 480, 0x1234, 3, 3, 16, null)]
    public void DeliverRoundTripsThroughDecode(string sender, bool alpha, string body, SmsEncoding encoding,
        string? smsc, int offsetMinutes, int reference, int total, int sequence, int bits, string? userData)
    {
        var date = new DateTime(2025, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        var concat = bits == 0 ? null : new ConcatInfo(reference, total, sequence, bits);
        var hex = PduCodec.EncodeDeliver(sender, alpha, body, null, smsc!, date, offsetMinutes, concat!);

        if (userData != null) Assert.EndsWith(userData, hex);

        var pdu = PduCodec.DecodeDeliver(hex);

        Assert.Equal(PduType.Deliver, pdu.Type);
        Assert.Equal(smsc, pdu.Smsc);
        Assert.Equal(sender, pdu.Sender);
        Assert.Equal(alpha, pdu.SenderAlphanumeric);
        Assert.Equal(encoding, pdu.Encoding);
        Assert.Equal(body, pdu.Body);
        Assert.Equal(date, pdu.Scts.Utc);
        Assert.Equal(offsetMinutes, pdu.Scts.OffsetMinutes);
        if (concat == null)
        {
            Assert.Null(pdu.Udh);
            return;
        }
        Assert.NotNull(pdu.Udh.Concat);
        Assert.Equal((reference, total, sequence, bits),
            (pdu.Udh.Concat!.Reference, pdu.Udh.Concat.Total, pdu.Udh.Concat.Sequence, pdu.Udh.Concat.Bits));
    }

    [Theory]
    [InlineData("a", 160, false, SmsEncoding.Gsm7, "160")]
    [InlineData("a", 161, false, SmsEncoding.Gsm7, "153,8")]
    // '€' costs two septets (162 in all), and the escape pair never splits: 76 (152 septets) + 5.
    [InlineData("€", 81, false, SmsEncoding.Gsm7, "76,5")]
    [InlineData("中", 70, false, SmsEncoding.Ucs2, "70")]
    [InlineData("中", 71, false, SmsEncoding.Ucs2, "67,4")]
    [InlineData("a", 71, true, SmsEncoding.Ucs2, "67,4")]
    // A surrogate pair takes two UCS-2 units and stays whole: 33 pairs (66 units) then 3.
    [InlineData("😀", 36, false, SmsEncoding.Ucs2, "33,3")]
    public void PlanSegmentsKeepsTheSingleAndMultiPartLimits(string unit, int count, bool forceUcs2,
        SmsEncoding encoding, string unitsPerSegment)
    {
        var body = string.Concat(Enumerable.Repeat(unit, count));

        var plan = PduCodec.PlanSegments(body, forceUcs2);

        Assert.Equal(encoding, plan.Encoding);
        Assert.Equal(unitsPerSegment, string.Join(",", plan.Segments.Select(s => s.Length / unit.Length)));
        Assert.Equal(body, string.Concat(plan.Segments));
    }

    [Theory]
    [InlineData("a", 400, 8)]
    [InlineData("a", 400, 16)]
    [InlineData("中", 200, 16)]
    public void SubmitSegmentsKeepTheUserDataWithinOneMessage(string unit, int count, int udhBits)
    {
        var body = string.Concat(Enumerable.Repeat(unit, count));

        var pdus = PduCodec.BuildSubmitPdus("+8613800138000", body, 0x1234, false, udhBits);

        // Before the user data: first octet, mr, the 13-digit address (9 octets), PID, DCS, VP, UDL.
        Assert.All(pdus, p => Assert.InRange(p.TpLen - 15, 1, 140));
        Assert.Equal(body, string.Concat(pdus.Select(p => p.Text)));
    }
}
