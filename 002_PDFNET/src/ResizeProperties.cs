/*
 * Declares an attached IsResizable flag for UIElements, read and written through the static pair.
 */
using System.Windows;

namespace PDFNET
{
    public static class ResizeProperties
    {
        /// <summary>
        /// The default is false, so every element counts as not resizable until SetIsResizable
        /// marks it.
        /// </summary>
        public static readonly DependencyProperty IsResizableProperty =
            DependencyProperty.RegisterAttached(
                "IsResizable",
                typeof(bool),
                typeof(ResizeProperties),
                new PropertyMetadata(false));

        public static void SetIsResizable(UIElement element, bool value)
        {
            element.SetValue(IsResizableProperty, value);
        }

        public static bool GetIsResizable(UIElement element)
        {
            return (bool)element.GetValue(IsResizableProperty);
        }
    }
}
