/*
 * Works out a SIM's country and carrier from the digits of its IMSI, then reconciles the result
 * with the operator name the network reports. TrySplitImsi cuts out the MCC and a two- or
 * three-digit MNC, picking whichever length hits the carrier table. NormalizeOperatorName maps
 * free-form operator text to a brand through ordered patterns. Resolve prefers the IMSI carrier,
 * lets a known sub-brand from the operator name override it, and fills in country fields only for
 * MCCs in the country table.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SimNest.Core.Providers.SerialAt;

/// <summary>国家 / 运营商识别。</summary>
public sealed class GeoInfo
{
    /// <summary>
    /// Mcc and Mnc stay null when the IMSI has fewer than five digits; Mnc can be set even when no
    /// carrier is known for it.
    /// </summary>
    public string? Mcc { get; set; }
    public string? Mnc { get; set; }
    public string? Country { get; set; }
    public string? CountryName { get; set; }
    public string? Carrier { get; set; }
}

public static class MccMnc
{
    /// <summary>
    /// Keyed by MCC; element 0 is the two-letter country code and element 1 the bilingual display
    /// name.
    /// </summary>
    private static readonly Dictionary<string, string[]> Countries = new(StringComparer.Ordinal)
    {
        ["454"] = new[] { "HK", "中国香港 / Hong Kong" },
        ["455"] = new[] { "MO", "中国澳门 / Macau" },
        ["460"] = new[] { "CN", "中国 / China" },
        ["466"] = new[] { "TW", "中国台湾 / Taiwan" },
        ["502"] = new[] { "MY", "马来西亚 / Malaysia" },
        ["510"] = new[] { "ID", "印尼 / Indonesia" },
        ["515"] = new[] { "PH", "菲律宾 / Philippines" },
        ["520"] = new[] { "TH", "泰国 / Thailand" },
        ["525"] = new[] { "SG", "新加坡 / Singapore" },
        ["452"] = new[] { "VN", "越南 / Vietnam" },
        ["310"] = new[] { "US", "美国 / United States" },
        ["311"] = new[] { "US", "美国 / United States" },
        ["312"] = new[] { "US", "美国 / United States" },
        ["313"] = new[] { "US", "美国 / United States" },
        ["316"] = new[] { "US", "美国 / United States" },
        ["234"] = new[] { "GB", "英国 / United Kingdom" },
        ["235"] = new[] { "GB", "英国 / United Kingdom" },
    };

    /// <summary>
    /// For these MCCs a three-digit MNC is tried before a two-digit one, and a three-digit MNC is
    /// also the default when neither length is in the carrier table.
    /// </summary>
    public static readonly HashSet<string> Mnc3Mcc = new(StringComparer.Ordinal)
    {
        "310", "311", "312", "313", "316", "302", "502"
    };

    /// <summary>
    /// Keyed by MCC followed by MNC, giving five-digit keys for two-digit MNCs and six-digit keys
    /// for three-digit ones.
    /// </summary>
    private static readonly Dictionary<string, string> Carriers = new(StringComparer.Ordinal)
    {
        // --- 菲律宾 515 ---
        ["51501"] = "Globe", ["51502"] = "Globe", ["51588"] = "Globe",
        ["51503"] = "Smart", ["51518"] = "Smart",
        ["51505"] = "Sun Cellular",
        ["51511"] = "PLDT",
        ["51566"] = "DITO",

        // --- 中国大陆 460 ---
        ["46000"] = "中国移动", ["46002"] = "中国移动", ["46004"] = "中国移动", ["46007"] = "中国移动", ["46008"] = "中国移动",
        ["46001"] = "中国联通", ["46006"] = "中国联通", ["46009"] = "中国联通",
        ["46003"] = "中国电信", ["46005"] = "中国电信", ["46011"] = "中国电信",
        ["46015"] = "中国广电",

        // --- 马来西亚 502 ---
        ["50212"] = "Maxis", ["50217"] = "Maxis",
        ["50213"] = "Celcom", ["50219"] = "Celcom",
        ["50216"] = "DiGi",
        ["50218"] = "U Mobile",
        ["502152"] = "Yes",
        ["502153"] = "Unifi Mobile",

        // --- 印尼 510 ---
        ["51001"] = "Indosat Ooredoo", ["51021"] = "Indosat Ooredoo",
        ["51008"] = "Axis",
        ["51009"] = "Smartfren", ["51028"] = "Smartfren",
        ["51010"] = "Telkomsel",
        ["51011"] = "XL Axiata",
        ["51089"] = "Tri",

        // --- 泰国 520 ---
        ["52000"] = "my by NT", ["52015"] = "NT Mobile",
        ["52001"] = "AIS", ["52003"] = "AIS",
        ["52004"] = "TrueMove H", ["52099"] = "TrueMove",
        ["52005"] = "dtac TriNet", ["52018"] = "dtac",

        // --- 越南 452 ---
        ["45201"] = "MobiFone",
        ["45202"] = "Vinaphone",
        ["45204"] = "Viettel", ["45206"] = "Viettel",
        ["45205"] = "Vietnamobile",
        ["45207"] = "Gmobile",

        // --- 香港 454 / 澳门 455 / 台湾 466 ---
        ["45400"] = "csl", ["45410"] = "csl", ["45419"] = "csl",
        ["45403"] = "3 HK", ["45404"] = "3 HK",
        ["45406"] = "SmarTone",
        ["45412"] = "CMHK", ["45413"] = "CMHK", ["45420"] = "CMHK",
        ["45429"] = "China Unicom HK",

        // --- 新加坡 525 ---
        ["52501"] = "Singtel", ["52502"] = "Singtel", ["52507"] = "Singtel",
        ["52503"] = "M1",
        ["52505"] = "StarHub", ["52506"] = "StarHub", ["52512"] = "StarHub",

        // --- 美国 ---
        ["310004"] = "Verizon", ["310012"] = "Verizon", ["311480"] = "Verizon",
        ["310030"] = "AT&T", ["310150"] = "AT&T", ["310410"] = "AT&T",
        ["310260"] = "T-Mobile", ["310160"] = "T-Mobile", ["310200"] = "T-Mobile",
        ["310120"] = "Sprint", ["311490"] = "Sprint",
        ["312530"] = "Dish",

        // --- 英国 234 / 235 ---
        ["23410"] = "O2", ["23402"] = "O2", ["23411"] = "O2",
        ["23415"] = "Vodafone",
        ["23420"] = "3 UK",
        ["23430"] = "EE", ["23433"] = "EE", ["23431"] = "EE", ["23502"] = "EE",
        ["23450"] = "Jersey Telecom",
    };

    /// <summary>
    /// Checked in order and the first match wins, so TNT is tested before the generic smart
    /// pattern, and sun only matches as a whole first word.
    /// </summary>
    private static readonly (Regex Re, string Brand)[] BrandAliases =
    {
        (new Regex(@"^(tnt|talk\s*'?n\s*text)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase), "TNT"),
        (new Regex(@"^sun(\s|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase), "Sun Cellular"),
        (new Regex(@"phl-?smart", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase), "Smart"),
        (new Regex(@"phl-?globe", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase), "Globe"),
        (new Regex(@"smart", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase), "Smart"),
        (new Regex(@"globe", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase), "Globe"),
        (new Regex(@"dito", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase), "DITO"),
    };

    /// <summary>
    /// Operator-reported brands that may replace the IMSI-derived carrier named by the key.
    /// </summary>
    private static readonly Dictionary<string, string[]> SubBrands = new(StringComparer.Ordinal)
    {
        ["Smart"] = new[] { "TNT", "Sun Cellular" },
        ["Globe"] = new[] { "TM", "Sun Cellular" },
    };

    /// <summary>
    /// Strips every non-digit so that spaced or punctuated IMSIs still split; null becomes empty.
    /// </summary>
    private static string Digits(string? value)
        => Regex.Replace(value ?? string.Empty, @"\D", string.Empty);

    /// <summary>从 IMSI 切出 MCC/MNC,按需自适应 2/3 位 MNC。</summary>
    public static bool TrySplitImsi(string imsi, out string mcc, out string mnc)
    {
        mcc = string.Empty;
        mnc = string.Empty;
        var d = Digits(imsi);
        // Fewer than five digits cannot hold a three-digit MCC plus a two-digit MNC, so the split
        // fails and both outputs stay empty.
        if (d.Length < 5) return false;

        mcc = d.Substring(0, 3);
        var mnc2 = d.Substring(3, 2);
        var mnc3 = d.Length >= 6 ? d.Substring(3, 3) : null;

        // For example, IMSI 502121234567890 gives MCC 502, which is in Mnc3Mcc; the key 502121 is
        // not in the table, so the two-digit MNC 12 is tried next and finds Maxis.
        var order = Mnc3Mcc.Contains(mcc)
            ? new[] { mnc3, mnc2 }
            : new[] { mnc2, mnc3 };

        foreach (var candidate in order)
        {
            if (candidate is not null && Carriers.ContainsKey(mcc + candidate))
            {
                mnc = candidate;
                return true;
            }
        }
        // With no table hit, still reports success, choosing the three-digit MNC for Mnc3Mcc codes
        // when six digits exist and the two-digit MNC otherwise.
        mnc = Mnc3Mcc.Contains(mcc) ? (mnc3 ?? mnc2) : mnc2;
        return true;
    }

    public static string? CountryFromImsi(string imsi)
    {
        return TrySplitImsi(imsi, out var mcc, out _) && Countries.TryGetValue(mcc, out var c) ? c[0] : null;
    }

    public static string? CarrierFromImsi(string imsi)
    {
        return TrySplitImsi(imsi, out var mcc, out var mnc) && Carriers.TryGetValue(mcc + mnc, out var c) ? c : null;
    }

    public static string? NormalizeOperatorName(string? name)
    {
        var n = (name ?? string.Empty).Trim();
        if (n.Length == 0) return null;
        foreach (var (re, brand) in BrandAliases)
        {
            if (re.IsMatch(n)) return brand;
        }
        // Drops one trailing radio-technology word, so "Maxis 4G" becomes "Maxis"; a name reduced
        // to nothing becomes null.
        var stripped = Regex.Replace(n, @"\s+(LTE|4G|5G|GSM|UMTS|WCDMA)$", string.Empty, RegexOptions.IgnoreCase).Trim();
        return stripped.Length == 0 ? null : stripped;
    }

    /// <summary>
    /// The IMSI carrier wins by default, and the operator name is used when the IMSI gives none.
    /// The operator name replaces the IMSI carrier only when it is a listed sub-brand: IMSI 51503…
    /// gives Smart, operator "TNT" normalizes to TNT, which is in Smart's sub-brands, so the
    /// carrier is TNT. Any other operator name is ignored while an IMSI carrier exists.
    /// </summary>
    public static GeoInfo Resolve(string imsi, string? operatorName)
    {
        var imsiOk = TrySplitImsi(imsi, out var mcc, out var mnc);
        var imsiCarrier = imsiOk && Carriers.TryGetValue(mcc + mnc, out var c) ? c : null;
        var opCarrier = NormalizeOperatorName(operatorName);

        string? carrier = imsiCarrier;
        if (carrier is null) carrier = opCarrier;
        else if (opCarrier is not null
                 && !string.Equals(opCarrier, imsiCarrier, StringComparison.Ordinal)
                 && SubBrands.TryGetValue(imsiCarrier!, out var subs)
                 && Array.IndexOf(subs, opCarrier) >= 0)
        {
            carrier = opCarrier;
        }

        // hasCountry guards the countryEntry read below, so country fields are set only when the split
        // worked and the MCC is in the country table.
        var hasCountry = imsiOk && Countries.TryGetValue(mcc, out _);
        Countries.TryGetValue(imsiOk ? mcc : string.Empty, out var countryEntry);

        return new GeoInfo
        {
            Mcc = imsiOk ? mcc : null,
            Mnc = imsiOk ? mnc : null,
            Country = hasCountry ? countryEntry![0] : null,     // ISO-2,如 "PH"
            CountryName = hasCountry ? countryEntry![1] : null, // 中文 / English
            Carrier = carrier,
        };
    }
}
