/*
 * Turns a percentage into a star-sized grid length. With the parameter "Remainder" it gives the
 * complement, so a pair of columns can split one row.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TalneRo.App.Converters
{
    public sealed class PercentToGridLengthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var percent = value is double number ? number : 0;
            // For example, 30 gives 30* and with "Remainder" gives 70*. A non-double value counts
            // as 0, and a negative result is clamped to 0*.
            var starWidth = string.Equals(parameter as string, "Remainder", StringComparison.OrdinalIgnoreCase)
                ? 100.0 - percent
                : percent;
            return new GridLength(Math.Max(0, starWidth), GridUnitType.Star);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
