/*
 * Binds a short to text: Convert uses ToString and passes null through. ConvertBack parses a short
 * and returns UnsetValue on failure, so the source keeps its value.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace PDFNET
{
    public class ShortToStringConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value?.ToString(); // short → string
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (short.TryParse(value as string, out short result))
                return result;
            return DependencyProperty.UnsetValue;
        }
    }

}
