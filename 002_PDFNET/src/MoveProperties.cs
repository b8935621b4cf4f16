/*
 * Declares an attached IsMovable flag for UIElements, read and written through the static pair.
 */
using System.Windows;

namespace PDFNET
{
    public static class MoveProperties
    {
        /// <summary>
        /// The default is false, so an element counts as unmovable until SetIsMovable is called.
        /// </summary>
        public static readonly DependencyProperty IsMovableProperty =
            DependencyProperty.RegisterAttached(
                "IsMovable",
                typeof(bool),
                typeof(MoveProperties),
                new PropertyMetadata(false));

        public static void SetIsMovable(UIElement element, bool value)
        {
            element.SetValue(IsMovableProperty, value);
        }

        public static bool GetIsMovable(UIElement element)
        {
            return (bool)element.GetValue(IsMovableProperty);
        }
    }
}
