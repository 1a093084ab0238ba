/*
 * Validates a string as non-empty and matching a regular expression given by the caller.
 */
using System.Text.RegularExpressions;
using FluentValidation;

namespace Plugin.App.Wpf.Validators
{
    public class RangeCountCharValidator : AbstractValidator<string>
    {
        public RangeCountCharValidator(string regEx)
        {
            // Multiline makes ^ and $ match at line breaks, so a pattern anchored with them passes
            // if any one line matches.
            RuleFor(item => item).Matches(regEx, RegexOptions.Multiline).NotEmpty().NotNull();
        }

        public new FluentValidation.Results.ValidationResult Validate(string context)
        {
            context = context ?? string.Empty;

            return base.Validate(context);
        }
    }
}
