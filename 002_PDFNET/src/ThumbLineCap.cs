/*
 * Attaches a Cap value of type LineCap to any DependencyObject, not only UIElements, through
 * static GetCap and SetCap.
 */
using System.Windows;
using System.Windows.Controls;
using static System.Windows.Forms.AxHost;

namespace PDFNET
{
    public static class ThumbLineCap
    {
        /// <summary>
        /// Unset objects report LineCap.None, because that is the registered default in the
        /// framework metadata.
        /// </summary>
        public static readonly DependencyProperty CapProperty =
            DependencyProperty.RegisterAttached(
                "Cap",
                typeof(LineCap),
                typeof(ThumbLineCap),
                new FrameworkPropertyMetadata(LineCap.None));

        public static void SetCap(DependencyObject element, LineCap value)
        {
            element.SetValue(CapProperty, value);
        }

        public static LineCap GetCap(DependencyObject element)
        {
            return (LineCap)element.GetValue(CapProperty);
        }
    }
}
