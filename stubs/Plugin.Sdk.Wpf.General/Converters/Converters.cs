// Stand-in for the maker's WPF SDK (Plugin.Sdk.Wpf.Converters): bool-to-visibility binding converters and the phone presenter.
using System;
using System.Linq;
using System.Windows;
using ReactiveUI;

namespace Plugin.Sdk.Wpf.Converters
{
    public abstract class BoolToVisibilityConverter : IBindingTypeConverter
    {
        private readonly Visibility _whenTrue;
        private readonly Visibility _whenFalse;

        protected BoolToVisibilityConverter(Visibility whenTrue, Visibility whenFalse)
        {
            _whenTrue = whenTrue;
            _whenFalse = whenFalse;
        }

        public int GetAffinityForObjects(Type fromType, Type toType)
        {
            return fromType == typeof(bool) && toType == typeof(Visibility) ? 10 : 0;
        }

        public bool TryConvert(object from, Type toType, object conversionHint, out object result)
        {
            result = from is bool value && value ? _whenTrue : _whenFalse;
            return true;
        }
    }

    // true -> Hidden, false -> Visible
    public class TrueToHiddenConverter : BoolToVisibilityConverter
    {
        public TrueToHiddenConverter() : base(Visibility.Hidden, Visibility.Visible) { }
    }

    // true -> Visible, false -> Collapsed
    public class TrueToVisibleConverter : BoolToVisibilityConverter
    {
        public TrueToVisibleConverter() : base(Visibility.Visible, Visibility.Collapsed) { }
    }
}

namespace Plugin.Sdk.Wpf.Converters.Presenters
{
    public class PhonePresenter
    {
        // 79991234567 / 89991234567 -> +7 (999) 123-45-67; anything else is shown as is
        public string Convert(string phone)
        {
            var digits = new string((phone ?? string.Empty).Where(char.IsDigit).ToArray());
            if (digits.Length == 10)
                digits = "7" + digits;
            if (digits.Length != 11 || (digits[0] != '7' && digits[0] != '8'))
                return phone;
            return $"+7 ({digits.Substring(1, 3)}) {digits.Substring(4, 3)}-{digits.Substring(7, 2)}-{digits.Substring(9, 2)}";
        }
    }
}
