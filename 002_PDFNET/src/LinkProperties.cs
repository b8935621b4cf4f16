/*
 * Defines an attached string property, LinkTarget, that any UIElement can carry, read and written
 * through the static get and set pair, with null as its default.
 */
using System.Windows;

namespace PDFNET
{
    public static class LinkProperties
    {
        public static readonly DependencyProperty LinkTargetProperty =
            DependencyProperty.RegisterAttached("LinkTarget", typeof(string), typeof(LinkProperties), new PropertyMetadata(null));

        public static void SetLinkTarget(UIElement element, string value)
            => element.SetValue(LinkTargetProperty, value);

        public static string GetLinkTarget(UIElement element)
            => (string)element.GetValue(LinkTargetProperty);
    }
}
