/*
 * Reshapes input strings by trimming configured characters off scanned values and by reducing
 * phone numbers to their digits.
 */
using System.Linq;
using Plugin.App.Models.Configs;

namespace Plugin.App.Extensions
{
    public static class StringExtensions
    {
        /// <summary>
        /// A null or blank source, or a missing ScanRule, comes back unchanged. Each trim setting
        /// is a set of characters, not a prefix: with "#" at both ends, "##123#" becomes "123".
        /// </summary>
        public static string UseScanRule(this string source, SailPlayPluginConfig config)
        {
            if (string.IsNullOrWhiteSpace(source) || config.ScanRule == null)
            {
                return source;
            }

            if (!string.IsNullOrWhiteSpace(config.ScanRule.TrimCharStart))
            {
                source = source.TrimStart(config.ScanRule.TrimCharStart.ToCharArray());
            }

            if (!string.IsNullOrWhiteSpace(config.ScanRule.TrimCharEnd))
            {
                source = source.TrimEnd(config.ScanRule.TrimCharEnd.ToCharArray());
            }

            return source;
        }

        public static string NormalizePhoneNumber(this string phoneNumber)
        {
            if (string.IsNullOrWhiteSpace(phoneNumber))
            {
                return string.Empty;
            }

            // For example, "+7 (900) 123-45-67" becomes "79001234567"; char.IsDigit also keeps
            // Unicode digits from other scripts.
            return new string(phoneNumber.Where((c, idx) => char.IsDigit(c)).ToArray());
        }
    }
}
