// Stand-in for the maker's plug-in SDK (Plugin.Sdk.Validators): a Russian phone number (11 digits starting with 7 or 8).
using System.Linq;
using FluentValidation;
using FluentValidation.Results;

namespace Plugin.Sdk.Validators
{
    public class PhoneValidator : AbstractValidator<string>
    {
        private const string Separators = "+ -()";

        public PhoneValidator()
        {
            RuleFor(item => item).NotEmpty().Must(BeAValidPhone);
        }

        public new ValidationResult Validate(string context)
        {
            return base.Validate(context ?? string.Empty);
        }

        private static bool BeAValidPhone(string phone)
        {
            if (phone.Any(c => !char.IsDigit(c) && Separators.IndexOf(c) < 0) || phone.LastIndexOf('+') > 0)
            {
                return false;
            }

            var digits = new string(phone.Where(char.IsDigit).ToArray());
            return digits.Length == 11 && (digits[0] == '7' || digits[0] == '8');
        }
    }
}
