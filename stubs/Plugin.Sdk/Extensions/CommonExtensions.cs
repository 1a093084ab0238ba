// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Extensions): logging, JSON, durations and number parsing.
using System;
using System.Globalization;
using Newtonsoft.Json;
using Serilog;

namespace Plugin.Sdk.Extensions
{
    public static class LoggerExtensions
    {
        public const string WithoutSentryProperty = "WithoutSentry";

        /// The logger whose events are not sent to Sentry.
        public static ILogger WithoutSentry(this ILogger logger)
        {
            return (logger ?? Log.Logger).ForContext(WithoutSentryProperty, true);
        }
    }

    public static class JsonExtensions
    {
        public static string ToJson(this object value, Formatting formatting = Formatting.None)
        {
            return JsonConvert.SerializeObject(value, formatting);
        }

        public static T GetObjectFromJson<T>(this string json)
        {
            return string.IsNullOrWhiteSpace(json) ? default : JsonConvert.DeserializeObject<T>(json);
        }
    }

    public static class TimeSpanExtensions
    {
        public static TimeSpan Milliseconds(this int value) => TimeSpan.FromMilliseconds(value);

        public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);

        public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);

        public static TimeSpan Hours(this int value) => TimeSpan.FromHours(value);
    }

    public static class NumberExtensions
    {
        /// The number in the string, 0 when it is not one.
        public static int ToInt(this string value, IFormatProvider provider = null)
        {
            return int.TryParse(value?.Trim(), NumberStyles.Integer, provider ?? CultureInfo.InvariantCulture, out var result)
                ? result
                : 0;
        }
    }
}
