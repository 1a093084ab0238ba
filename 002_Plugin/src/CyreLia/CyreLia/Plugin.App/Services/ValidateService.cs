/*
 * Checks scanned codes, phone numbers and card numbers by building a new validator on each call
 * and returning only whether validation passed. The card check reads its allowed length range from
 * the remote configuration.
 */
using System.Globalization;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.App.Wpf.Validators;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;

namespace Plugin.App.Services
{
    public sealed class ValidateService : IValidateService
    {
        private readonly RemoteConfigurationService<SailPlayPluginConfig> _configurationService;

        public ValidateService(RemoteConfigurationService<SailPlayPluginConfig> configurationService)
        {
            _configurationService = configurationService;
        }

        public bool BrinetixCheckin(string scannedCode)
        {
            var validator = new BrinetixCheckinValidator();
            return validator.Validate(scannedCode).IsValid;
        }

        public bool QuickCheckin(string scannedCode)
        {
            var validator = new QuickCheckinValidator();
            return validator.Validate(scannedCode).IsValid;
        }

        public bool Phone(string phoneNumber)
        {
            var validator = new Plugin.Sdk.Validators.PhoneValidator();
            return validator.Validate(phoneNumber).IsValid;
        }

        /// <summary>
        /// The range setting is either "min-max" or a single maximum: "8-12" allows 8 to 12 and
        /// "10" allows 0 to 10. An empty or null setting falls back to "10". Parts after a second
        /// dash are ignored, so "8-12-16" still gives 8 to 12.
        /// </summary>
        public bool Card(string cardNumber)
        {
            var range = _configurationService.Get().RangeCountCharCardNumber;

            if (string.IsNullOrEmpty(range))
                range = "10";
            var ranges = range?.Split('-');

            var min = ranges?.Length > 1 ? ranges[0].ToInt(CultureInfo.CurrentCulture) : 0;

            var max = ranges?.Length > 1 ? ranges[1].ToInt(CultureInfo.CurrentCulture) : ranges?[0].ToInt(CultureInfo.CurrentCulture);

            var validator = new CardNumberRangeValidator(min, max);
            return validator.Validate(cardNumber).IsValid;
        }
    }
}
