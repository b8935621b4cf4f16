/*
 * Draws a 20×20 clickable link icon just outside the top-right corner of the adorned element and
 * passes the element's target string to LinkClicked when the icon is left-clicked. The icon is the
 * adorner's only visual child. It is kept in a VisualCollection so that WPF can arrange, render
 * and hit-test it through VisualChildrenCount and GetVisualChild.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PDFNET
{
    public class LinkAdorner : Adorner
    {
        private readonly Image linkIcon;
        private readonly VisualCollection visuals;

        public event Action<string> LinkClicked;

        public string Target { get; }

        public LinkAdorner(UIElement adornedElement, string target)
            : base(adornedElement)
        {
            Target = target;
            visuals = new VisualCollection(this);

            // アイコン画像
            linkIcon = new Image
            {
                Source = new BitmapImage(new Uri("images/link.png", UriKind.Relative)),
                Width = 20,
                Height = 20,
                Cursor = Cursors.Hand,
                ToolTip = "リンクを開く\nType: " + PDFNET.PdfLinkHelper.DetectLinkType(target)
                        + "\nTarget: " + target,
            };
            linkIcon.MouseLeftButtonDown += (s, e) =>
            {
                LinkClicked?.Invoke(Target);
                // Marking the event handled keeps the click from also reaching the adorned element
                // or its ancestors.
                e.Handled = true;
            };
            visuals.Add(linkIcon);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // 右上の外側に配置
            double left = AdornedElement.RenderSize.Width + 4;
            // A negative top places the icon above the element. With its height of 20, the icon
            // starts 24 pixels above the top edge, and left puts it 4 pixels past the right edge.
            double top = -linkIcon.Height-4;
            linkIcon.Arrange(new Rect(new Point(left, top),new Size(linkIcon.Width, linkIcon.Height)));

            return finalSize;
        }

        protected override int VisualChildrenCount => visuals.Count;

        protected override Visual GetVisualChild(int index)
        {
            return visuals[index];
        }
    }
}
