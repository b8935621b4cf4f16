/*
 * Turns a bool binding value into a brush: false gives a transparent brush, true a new solid brush
 * of one fixed colour. Binding back to the source is ignored.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace PDFNET
{
    public class BoolToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if ((bool)value == false)
                return Brushes.Transparent;
            return new SolidColorBrush(Color.FromRgb(230, 245, 255));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
