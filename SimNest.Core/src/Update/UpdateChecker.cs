/*
 * Fetches an update manifest, decides whether its version is newer than the running one, and saves
 * the referenced bundle only when its SHA-256 digest matches the manifest. A caller calls
 * GetLatestAsync, passes both version strings to IsNewer, then hands the same UpdateInfo to
 * DownloadAndVerifyAsync, whose Url is by then resolved against the base address. The caller
 * supplies the HttpClient and is never disposed here, so its lifetime and timeouts are the
 * caller's.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using SimNest.Core.Logging;

namespace SimNest.Core.Update
{
    /// <summary>
    /// 更新描述,对应 <c>latest.json</c>。
    /// An update manifest, mirrors <c>latest.json</c>.
    /// </summary>
    public sealed class UpdateInfo
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// May be relative in the manifest; GetLatestAsync resolves it against the base address
        /// before returning.
        /// </summary>
        [JsonPropertyName("url")]
        public string Url { get; set; } = string.Empty;

        /// <summary>
        /// Hex digest; the download step trims it and compares it ignoring case.
        /// </summary>
        [JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = string.Empty;

        [JsonPropertyName("notes")]
        public string? Notes { get; set; }
    }

    /// <summary>
    /// 检查更新:读更新服务器上的描述,比较版本号,下载并校验哈希。
    /// 下载本身不替换程序。
    ///
    /// Checks for updates: reads the manifest on the update server, compares versions,
    /// downloads and verifies the hash. The download does not replace anything.
    /// </summary>
    public sealed class UpdateChecker
    {
        private readonly HttpClient _http;
        private readonly ILogger? _log;

        public UpdateChecker(HttpClient http, ILogger? log = null)
        {
            _http = http;
            _log = log;
        }

        /// <summary>读 <c>{base}/latest.json</c> / Read <c>{base}/latest.json</c>.</summary>
        public async Task<UpdateInfo?> GetLatestAsync(string baseUrl, CancellationToken ct)
        {
            // The trailing slash makes the base act as a directory when resolving: a base ending
            // in /updates without it would resolve latest.json beside updates rather than inside
            // it.
            var root = new Uri(baseUrl.EndsWith("/", StringComparison.Ordinal) ? baseUrl : baseUrl + "/");
            string text;
            using (var response = await _http.GetAsync(new Uri(root, "latest.json"), ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            var info = JsonSerializer.Deserialize<UpdateInfo>(text, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
            // A manifest with no version counts as no update. Network errors and malformed JSON
            // are not caught and reach the caller. A Url not starting with http, such as
            // files/pkg.zip, is then resolved against the same root.
            if (info == null || string.IsNullOrWhiteSpace(info.Version)) return null;
            // 下载地址可能是相对路径 / The download url may be relative.
            if (!info.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                info.Url = new Uri(root, info.Url).ToString();
            return info;
        }

        /// <summary>
        /// 比较版本号,支持两位或三位 / Compares versions, two or three segments accepted.
        /// 不可比较返回 false / Returns false when not comparable.
        /// </summary>
        public static bool IsNewer(string current, string candidate)
        {
            // Compares with System.Version: 'v1.2' against '1.2.1' gives 1.2.0 versus 1.2.1, so the
            // candidate is newer, while '1.2' against '1.2.0' is the same version. Unparseable
            // input on either side gives false.
            if (!TryParse(current, out var a) || !TryParse(candidate, out var b)) return false;
            return b > a;
        }

        /// <summary>
        /// 可以带 <c>v</c> 前缀 / May carry a <c>v</c> prefix. Anything unparseable
        /// yields false, so it is never an update.
        /// </summary>
        private static bool TryParse(string value, out Version version)
        {
            version = new Version(0, 0, 0);
            // Null becomes empty and every leading v or V is removed, so 'V2.0' parses as 2.0;
            // Version.TryParse needs two to four numeric parts, so a bare '3' fails. A missing
            // build or revision part counts as 0, so 2.0 and 2.0.0.0 are equal.
            var text = (value ?? string.Empty).Trim().TrimStart('v', 'V');
            if (text.Length == 0 || !Version.TryParse(text, out var parsed)) return false;
            version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
            return true;
        }

        /// <summary>
        /// 下载整个程序包到 <paramref name="targetPath"/>,先校验 sha256。
        /// 校验不过就不落盘 / Downloads the whole bundle to <paramref name="targetPath"/>
        /// after verifying sha256. Nothing is written unless the hash matches.
        /// </summary>
        public async Task DownloadAndVerifyAsync(UpdateInfo info, string targetPath, CancellationToken ct)
        {
            // The whole bundle is held in memory so it can be hashed before anything reaches disk.
            byte[] bytes;
            using (var response = await _http.GetAsync(info.Url, ct).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            using (var sha = SHA256.Create())
            {
                var hex = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", string.Empty).ToLowerInvariant();
                // A mismatch throws before the file is written, so an existing file at targetPath
                // is left as it was.
                if (!string.Equals(hex, (info.Sha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(
                        "sha256 mismatch: 期望 / expected " + info.Sha256 + ",实际 / actual " + hex);
            }
            var dir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Overwrites any file already at targetPath.
            File.WriteAllBytes(targetPath, bytes);
            _log?.Info("update: 已下载并校验 / downloaded and verified " + targetPath + " (" + bytes.Length.ToString(CultureInfo.InvariantCulture) + " bytes)");
        }
    }
}
