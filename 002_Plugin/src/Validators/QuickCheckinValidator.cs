/*
 * Accepts a non-empty string that, with newline characters removed, contains "oneprice:" anywhere,
 * not only at the start.
 */
using System;
using System.Linq;
using FluentValidation;

namespace Plugin.App.Wpf.Validators
{
    public class QuickCheckinValidator : AbstractValidator<string>
    {
        public QuickCheckinValidator()
        {
            RuleFor(item => item).NotEmpty().NotNull().Must(BeAValidQuickCheckinJson);
        }

        public new FluentValidation.Results.ValidationResult Validate(string context)
        {
            context = context ?? string.Empty;
            // Because line feeds are removed first, "one\nprice:" also counts as containing the
            // marker.
            context = context.Replace("\n", "");

            return base.Validate(context);
        }
        private bool BeAValidQuickCheckinJson(string json)
        {
            return json.Contains("oneprice:");
        }
    }
}
