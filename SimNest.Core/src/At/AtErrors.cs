/*
 * Turns the numeric codes from `+CMS ERROR` and `+CME ERROR` replies into bilingual text, using
 * one read-only table for each prefix. AtSession parses the digits from the reply line and passes
 * them to DescribeCms or DescribeCme. The returned string becomes the AtException message, while
 * the raw number is kept separately in AtCode so callers can branch on it. The tables are only
 * read after type initialisation, so lookups share no mutable state. A code missing from a table
 * still produces a message that carries the number, never an exception.
 */
using System.Collections.Generic;
using System.Globalization;

namespace SimNest.Core.At;

/// <summary>
/// CMS / CME 错误码含义。
/// CMS / CME error code meanings.
/// </summary>
/// <remarks>
/// 说 / note:短信发送失败时模块回的是 CMS 错误，话机自身问题 / 模式不支持回 CME（错误码<b>重叠</b>，
/// 例如 CME 10 = "SIM not inserted" 而 CMS 10 = "call barred"），必须看清是哪一条前缀 /
/// when SMS sending fails the module returns a CMS error, ME-local problems return CME, and the code spaces
/// overlap — always check which prefix appeared.
/// </remarks>
public static class AtErrors
{
    /// <summary>CMS 错误码（短信相关，3GPP TS 24.011）/ CMS codes (SMS, 3GPP TS 24.011).</summary>
    public static readonly IReadOnlyDictionary<int, string> Cms = new Dictionary<int, string>
    {
        [1] = "号码未分配 / unassigned number",
        [8] = "运营商禁止 / operator determined barring",
        [10] = "呼叫受限 / call barred",
        [21] = "短信被拒绝 / short message transfer rejected",
        [27] = "目标号码停机 / destination out of service",
        [28] = "目标号码不存在 / unidentified subscriber",
        [29] = "业务被拒 / facility rejected",
        [30] = "目标号码未知 / unknown subscriber",
        [38] = "网络故障 / network out of order",
        [41] = "临时故障，稍后重试 / temporary failure",
        [42] = "网络拥塞 / congestion",
        [47] = "资源不可用 / resources unavailable",
        [50] = "未开通该业务 / requested facility not subscribed",
        [69] = "网络不支持该业务 / requested facility not implemented",
        [81] = "短信参考值无效 / invalid short message transfer reference",
        [95] = "消息无效 / invalid message",
        [96] = "必填信息缺失 / invalid mandatory information",
        [111] = "协议错误 / protocol error",
        [127] = "互通错误 / interworking",
        [128] = "不支持的电信互通 / telematic interworking not supported",
        [143] = "TP-PID 错误 / unspecified TP-PID error",
        [144] = "不支持的编码 / data coding scheme not supported",
        [145] = "不支持的消息类别 / message class not supported",
        [159] = "TP-DCS 错误 / unspecified TP-DCS error",
        [176] = "不支持的 TPDU / TPDU not supported",
        [192] = "短信中心忙 / SC busy",
        [193] = "未订阅短信中心 / no SC subscription",
        [194] = "短信中心系统故障 / SC system failure",
        [195] = "本机号码无效 / invalid SME address",
        [196] = "目标号码被屏蔽 / destination SME barred",
        [197] = "重复短信被拒 / duplicate SM rejected",
        [208] = "SIM 短信存储已满 / SIM SMS storage full",
        [209] = "SIM 不支持短信存储 / no SMS storage capability in SIM",
        [210] = "模块错误 / error in MS",
        [211] = "存储空间已满 / memory capacity exceeded",
        [255] = "未知错误 / unspecified error",
        [300] = "模块故障 / ME failure",
        [301] = "模块短信功能被占用 / SMS service of ME reserved",
        [302] = "操作不被允许 / operation not allowed",
        [303] = "操作不被支持 / operation not supported",
        [304] = "PDU 参数无效 / invalid PDU mode parameter",
        [305] = "文本模式参数无效 / invalid text mode parameter",
        [310] = "未插卡 / SIM not inserted",
        [311] = "需要 PIN 码 / SIM PIN required",
        [313] = "SIM 卡故障 / SIM failure",
        [314] = "SIM 卡忙 / SIM busy",
        [315] = "SIM 卡错误 / SIM wrong",
        [316] = "需要 PUK 码 / SIM PUK required",
        [320] = "存储故障 / memory failure",
        [321] = "存储下标无效 / invalid memory index",
        [322] = "存储已满 / memory full",
        [330] = "短信中心地址未设置 / SMSC address unknown",
        [331] = "无网络服务 / no network service",
        [332] = "网络超时 / network timeout",
        [340] = "未开启 CNMA 确认 / no +CNMA acknowledgement expected",
        [500] = "未知错误 / unknown error",
    };

    /// <summary>CME 错误码（话机 / ME 本身）/ CME codes (the handset itself).</summary>
    public static readonly IReadOnlyDictionary<int, string> Cme = new Dictionary<int, string>
    {
        [0] = "话机故障 / phone failure",
        [3] = "操作不被允许 / operation not allowed",
        [4] = "操作不被支持 / operation not supported",
        [10] = "未插卡 / SIM not inserted",
        [11] = "需要 PIN 码 / SIM PIN required",
        [12] = "需要 PUK 码 / SIM PUK required",
        [13] = "SIM 卡故障 / SIM failure",
        [14] = "SIM 卡忙 / SIM busy",
        [15] = "SIM 卡错误 / SIM wrong",
        [16] = "密码错误 / incorrect password",
        [20] = "存储已满 / memory full",
        [21] = "下标无效 / invalid index",
        [22] = "未找到 / not found",
        [23] = "存储故障 / memory failure",
        [30] = "无网络服务 / no network service",
        [31] = "网络超时 / network timeout",
        [100] = "未知错误 / unknown",
        [132] = "业务不支持 / service option not supported",
    };

    /// <summary>27 → "CMS 27: 目标号码停机 / destination out of service".</summary>
    public static string DescribeCms(int code) =>
        "CMS " + code.ToString(CultureInfo.InvariantCulture) + ": " +
        (Cms.TryGetValue(code, out var text) ? text : "未知的 CMS 错误码 / unknown CMS error code");

    /// <summary>
    /// Works like DescribeCms but against the Cme table. For example, 11 gives "CME 11: 需要 PIN 码 /
    /// SIM PIN required", and 999 gives "CME 999: 未知的 CME 错误码 / unknown CME error code". The number
    /// is formatted with the invariant culture, so the text does not vary with the machine's
    /// locale. A negative code keeps its minus sign and falls to the unknown text, because no key
    /// in either table is negative.
    /// </summary>
    public static string DescribeCme(int code) =>
        "CME " + code.ToString(CultureInfo.InvariantCulture) + ": " +
        (Cme.TryGetValue(code, out var text) ? text : "未知的 CME 错误码 / unknown CME error code");
}
