/*
 * Accepts a string only when, after newline characters are removed, it is non-empty and starts
 * with the prefix "edqr:".
 */
using System;
using FluentValidation;

namespace Plugin.App.Wpf.Validators
{
    public class BrinetixCheckinValidator : AbstractValidator<string>
    {
        public BrinetixCheckinValidator()
        {
            RuleFor(item => item).NotEmpty().NotNull().Must(BeAValidBrinetixCheckinJson);
        }

        public new FluentValidation.Results.ValidationResult Validate(string context)
        {
            if (context == null)
            {
                context = string.Empty;
            }
            // Removing line feeds means a value split across lines, such as "edqr:\nabc", is
            // checked as "edqr:abc".
            context = context.Replace("\n", "");

            return base.Validate(context);
        }

        private bool BeAValidBrinetixCheckinJson(string json)
        {
            return json.StartsWith("edqr:");
        }
    }
}
