/*
 * Supplies fixed values through IGeneralConstantsService: a license module id, the release version
 * and type, an error-reporting endpoint, a connection interval, the plugin user PIN, a component
 * key and token, and a message-queue flag that is always off.
 */
namespace Plugin.App.Services
{
    public sealed class GeneralConstantsService : Plugin.Sdk.Interfaces.IGeneralConstantsService
    {
        /// <summary>
        /// PluginLicenseModuleId returns this constant, just as ReleaseVersion returns Version, so
        /// each constant and its property always agree.
        /// </summary>
        public const int PluginLicense = 61040018;

        public const string Version = "2.9.12";

        public string SentryDsn
        {
            get
            {
                return "https://SENTRY_PUBLIC_KEY@sentry.vendor.example/78";
            }
        }

        public string ReleaseType
        {
            get
            {
                return "market";
            }
        }

        public int ConectionInterval
        {
            get
            {
                return 60;
            }
        }

        public int PluginLicenseModuleId
        {
            get
            {
                return PluginLicense;
            }
        }

        public string IikoUserPin
        {
            get
            {
                return "PLUGIN_USER_PIN";
            }
        }

        public string ReleaseVersion
        {
            get
            {
                return Version;
            }
        }

        /// <summary>
        /// Stamped on every item produced by DiagnosticService.
        /// </summary>
        public string ComponentKey
        {
            get
            {
                return "iiko-braleria-sailplay-cyrelia-v8";
            }
        }

        public string ComponentToken
        {
            get
            {
                return "COMPONENT_TOKEN";
            }
        }

        public bool MqConnection => false;
    }
}
