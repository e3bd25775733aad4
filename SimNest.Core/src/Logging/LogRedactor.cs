/*
 * Removes registered secret strings from log text and masks phone numbers. The secret set is
 * static and process-wide, so every logger that calls Strip sees the same registrations.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SimNest.Core.Logging
{
    /// <summary>Secret remover and msisdn masker for log output.</summary>
    public static class LogRedactor
    {
        public const string Redacted = "[redacted]";

        private static readonly HashSet<string> Secrets = new HashSet<string>(System.StringComparer.Ordinal);
        private static readonly object Gate = new object();

        /// <summary>
        /// API key, hub bearer token and the like.
        /// Values shorter than 6 chars are rejected — masking such a value would also redact
        /// unrelated words and hide log structure.
        /// </summary>
        public static void RegisterSecret(string? value)
        {
            // Null, empty and short values are ignored silently, and duplicates collapse in the
            // set.
            if (string.IsNullOrEmpty(value) || value!.Length < 6) return;
            lock (Gate) Secrets.Add(value!);
        }

        /// <summary>Drop the registered secrets (tests; reconfiguration).</summary>
        public static void Clear()
        {
            lock (Gate) Secrets.Clear();
        }

        /// <summary>Replace every registered secret in the text.</summary>
        public static string Strip(string? text)
        {
            string result = text ?? string.Empty;
            lock (Gate)
            {
                // Each secret found is replaced in turn with the literal marker, and text without
                // any secret comes back unchanged.
                foreach (string secret in Secrets)
                    if (result.IndexOf(secret, System.StringComparison.Ordinal) >= 0)
                        result = result.Replace(secret, Redacted);
            }
            return result;
        }

        /// <summary>
        /// Masks the middle of a dialable number or a digit run in free text.
        /// Numbers below seven digits cannot be an msisdn and are fully masked.
        /// </summary>
        public static string MaskMsisdn(string? value)
        {
            string text = (value ?? string.Empty).Trim();
            if (text.Length == 0) return text;
            string digits = Regex.Replace(text, @"\D", string.Empty);
            // With fewer than seven digits, every character, digit or not, becomes '*', so "12345"
            // gives "*****".
            if (digits.Length < 7) return new string('*', text.Length);
            // Keeps the first three and last two characters, so "+8613800138000" (14 characters)
            // gives "+86", then 9 stars, then "00".
            return text.Substring(0, 3) + new string('*', System.Math.Max(1, text.Length - 5)) + text.Substring(text.Length - 2);
        }
    }
}
