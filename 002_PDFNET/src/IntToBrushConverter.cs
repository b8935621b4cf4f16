/*
 * Converts between a packed ARGB int and a SolidColorBrush.
 */
using System;
using System.Windows.Data;
using System.Windows.Media;

namespace PDFNET
{
    // int ⇔ Brush
    public class IntToBrushConverter : IValueConverter
    {
        // int → Brush
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The bytes are taken from high to low as A, R, G, B; for example, unchecked
            // 0xFF0000FF gives alpha 255, red 0, green 0, blue 255, an opaque blue. Any non-int
            // value yields a transparent brush.
            if (value is int colorInt)
            {
                byte a = (byte)((colorInt >> 24) & 0xFF);
                byte r = (byte)((colorInt >> 16) & 0xFF);
                byte g = (byte)((colorInt >> 8) & 0xFF);
                byte b = (byte)((colorInt) & 0xFF);
                return new SolidColorBrush(Color.FromArgb(a, r, g, b));
            }
            return Brushes.Transparent;
        }

        // Brush → int
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is SolidColorBrush brush)
            {
                var c = brush.Color;
                // Shifting alpha into the top byte makes any alpha of 128 or more produce a
                // negative int, which unpacks to the same color in Convert. A non-SolidColorBrush
                // gives 0, which is transparent black.
                return (c.A << 24) | (c.R << 16) | (c.G << 8) | c.B;
            }
            return 0;
        }
    }
}
