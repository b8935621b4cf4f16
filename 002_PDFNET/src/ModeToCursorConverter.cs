/*
 * Maps the canvas mode to a mouse cursor. The shape and line modes get a cross, text gets an
 * I-beam, and stamp gets a hand.
 */
using System;
using System.Windows.Data;
using System.Windows.Input;

namespace PDFNET
{
    public class ModeToCursorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is CanvasMode mode)
            {
                switch (mode)
                {
                    case CanvasMode.PolyLine: return Cursors.Cross;
                    case CanvasMode.Line: return Cursors.Cross;
                    case CanvasMode.DrawText: return Cursors.IBeam;
                    case CanvasMode.Stamp: return Cursors.Hand;
                    case CanvasMode.DrawRectangle: return Cursors.Cross;
                    case CanvasMode.DrawEllipse: return Cursors.Cross;
                }
            }
            // Any mode without a case, and any value that is not a CanvasMode, falls back to the
            // arrow.
            return Cursors.Arrow;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Bindings using this converter must be one-way, since writing back throws.
            throw new NotSupportedException(); // 双方向不要
        }
    }
}
