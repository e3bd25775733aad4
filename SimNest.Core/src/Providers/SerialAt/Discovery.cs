/*
 * Lists serial ports through the factory and keeps a port only if it has a COM name, is not on the
 * exclusion list, and its descriptive text contains one of the configured filters. It then orders
 * the kept ports by port number and cuts the list to a maximum count. SerialAtOptions supplies the
 * filters, exclusions and cap. MatchText builds the text each port is tested on, and
 * MatchesAnyFilter tests it.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SimNest.Core.Ports;
using SimNest.Core.Serial;

namespace SimNest.Core.Providers.SerialAt;

/// <summary>
/// One accepted port: Com and Index come from ComName, and the rest is copied from the factory's
/// SerialPortInfo, except PnpId, which only takes part in filter matching.
/// </summary>
public sealed class DiscoveredPort
{
    public string Com { get; set; } = string.Empty;
    public int? Index { get; set; }
    public string Path { get; set; } = string.Empty;
    public string? Manufacturer { get; set; }
    public string? FriendlyName { get; set; }
    public string? VendorId { get; set; }
    public string? ProductId { get; set; }
    public string? SerialNumber { get; set; }
}

public static class Discovery
{
    // 枚举 + 过滤 + 排序
    public static async Task<IReadOnlyList<DiscoveredPort>> DiscoverAsync(
        ISerialPortFactory factory, SerialAtOptions options, CancellationToken ct)
    {
        // Each exclusion passes through ComName.Normalize and is looked up case-insensitively, so
        // an entry written as com33 still removes COM33.
        var excluded = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var e in options.ExcludePorts) excluded.Add(ComName.Normalize(e).ToUpperInvariant());

        var raw = await factory.ListAsync(ct).ConfigureAwait(false);
        var found = new List<DiscoveredPort>();
        foreach (var p in raw)
        {
            // Uses the port's Name when Path is null or empty, and the same value is kept as the
            // port's Path.
            var path = string.IsNullOrEmpty(p.Path) ? p.Name : p.Path!;
            var com = ComName.FromPath(path);
            if (com.Length == 0) continue;                       // 没有 COM 编号的端口
            if (excluded.Contains(com)) continue;                // 排除的端口
            if (!MatchesAnyFilter(MatchText(p), options.PortFilter)) continue;

            found.Add(new DiscoveredPort
            {
                Com = com,
                Index = ComName.Index(com),
                Path = path,
                Manufacturer = p.Manufacturer,
                FriendlyName = p.FriendlyName,
                VendorId = p.VendorId,
                ProductId = p.ProductId,
                SerialNumber = p.SerialNumber,
            });
        }

        // Orders by numeric Index when both ports have one and they differ, and otherwise by COM
        // name ignoring case; if Index yields 3 and 12, COM3 comes before COM12, which a plain
        // string compare would reverse.
        found.Sort((a, b) =>
        {
            if (a.Index.HasValue && b.Index.HasValue && a.Index.Value != b.Index.Value)
            {
                return a.Index.Value - b.Index.Value;
            }
            return System.StringComparer.OrdinalIgnoreCase.Compare(a.Com, b.Com);
        });

        // A MaxPorts of zero or less means a cap of 128; because sorting comes first, the ports
        // kept are the lowest-ordered ones.
        var max = options.MaxPorts > 0 ? options.MaxPorts : 128;
        if (found.Count > max) found = found.GetRange(0, max);
        return found;
    }

    /// <summary>
    /// Joins the non-empty values of Manufacturer, FriendlyName, PnpId and VendorId with single
    /// spaces, in that order.
    /// </summary>
    public static string MatchText(SerialPortInfo port)
        => string.Join(" ", Array.FindAll(new[] { port.Manufacturer, port.FriendlyName, port.PnpId, port.VendorId },
            v => !string.IsNullOrEmpty(v)));

    public static bool MatchesAnyFilter(string text, IReadOnlyList<string> filters)
    {
        // A null or empty filter list lets every port through.
        if (filters is null || filters.Count == 0) return true; // 无过滤器 = 匹配所有端口
        var lower = text.ToLowerInvariant();
        foreach (var f in filters)
        {
            // Matching is a case-insensitive substring test, so "usb" matches "USB-SERIAL CH340";
            // a null or empty filter entry is found at position 0 and matches any text.
            if (lower.IndexOf((f ?? string.Empty).ToLowerInvariant(), System.StringComparison.Ordinal) >= 0) return true;
        }
        return false;
    }
}
