/*
 * FluentValidation rules for a card-number string: by default exactly ten characters, or else a
 * length range whose missing bounds are filled as 0 and 10.
 */
using FluentValidation;

namespace Plugin.App.Wpf.Validators
{
    public class CardNumberRangeValidator : AbstractValidator<string>
    {
        public CardNumberRangeValidator()
        {
            RuleFor(item => item).Length(10).NotEmpty().NotNull();
        }

        public CardNumberRangeValidator(int? minLength, int? maxLength)
        {
            RuleFor(item => item).MinimumLength(minLength ?? 0)
                .MaximumLength(maxLength ?? 10).NotEmpty().NotNull();
        }

        public new FluentValidation.Results.ValidationResult Validate(string context)
        {
            // A null input becomes empty, so it fails NotEmpty instead of reaching the rules as
            // null.
            context = context ?? string.Empty;

            return base.Validate(context);
        }
    }
}
