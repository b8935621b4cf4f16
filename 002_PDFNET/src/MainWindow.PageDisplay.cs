/*
 * Sizes a square canvas grid to hold the current PDF page at a zoom, and draws overlays on top of
 * the page image: search highlights, plus placed stamps, text boxes, rectangles, ellipses and
 * lines. Placement rows keep positions and sizes as fractions of the rendered page image; each
 * drawing path turns them into canvas pixels by multiplying by the image's actual size and adding
 * the offset that centers the image in the grid. Both scale methods set the grid size first and
 * then queue a stamp redraw at application-idle priority, so the redraw reads the image size after
 * layout has caught up. The per-ID redraw removes the element already tagged with that ID, then
 * looks the ID up in the stamp, text and shape tables in that order. It also raises the shared
 * zindex field to the z-order of the element it draws.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using UglyToad.PdfPig.Core;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using TextBlock = System.Windows.Controls.TextBlock;


namespace PDFNET
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
       
        /// <summary>
        /// Applies a caller-given zoom without reading the viewport and without writing it back to
        /// the view model. The grid is a square whose side is the longer page side times zoom, so
        /// it fits the page in either orientation; for example, a 612 x 792 page at zoom 1.5 gives
        /// a 1188 x 1188 grid.
        /// </summary>
        private double UpdatePageScale(double zoom)
        {
            var (pdfWidth, pdfHeight) = getPDFpixelsize();
            int maxSide = Math.Max(pdfWidth, pdfHeight);
            canvasGrid.Width = maxSide* zoom;
            canvasGrid.Height = maxSide* zoom;
            // Deferred to ApplicationIdle so the redraw runs after layout has resized the page
            // image; run at once, it would position overlays from the old ActualWidth and
            // ActualHeight.
            Dispatcher.BeginInvoke(new Action(
               () =>
               RedrawStampsForCurrentPage()
               ), DispatcherPriority.ApplicationIdle);
            return zoom;
        }
        /// <summary>
        /// Prefers the scroll viewer's content presenter, whose size leaves out the scroll bars;
        /// when no presenter is found, the scroll viewer's own size is used, which includes them.
        /// </summary>
        private Size GetViewportSize()
        {
            var presenter = this.FindVisualChild<ScrollContentPresenter>(scrollViewer);

            if (presenter != null)
            {
                // Forces a layout pass so the ActualWidth and ActualHeight read next reflect
                // pending size changes.
                presenter.UpdateLayout();
                return new Size(presenter.ActualWidth, presenter.ActualHeight);
            }
            return new Size(scrollViewer.ActualWidth, scrollViewer.ActualHeight);

        }

        /// <summary>
        /// Picks the zoom from the view model's scale mode, stores it back and resizes the grid. It
        /// returns 0 and changes nothing while the window is initializing, when the page has no
        /// positive size, or for an unknown mode.
        /// </summary>
        private double UpdatePageScale()
        {
            if (isInitializing)
                return 0;
            var (pdfWidth, pdfHeight) = getPDFpixelsize();
            int maxSide= Math.Max(pdfWidth, pdfHeight);
            if (maxSide <= 0) return 0;

            double zoom;

            // Viewport access via ScrollContentPresenter
            Size viewportSize = GetViewportSize();
            double vw = viewportSize.Width;
            double vh = viewportSize.Height;

            // With an 800 x 600 viewport and a 612 x 792 page, ShortSide gives 600 / 792 ≈ 0.758,
            // so the 792-wide grid shrinks to 600, and LongSide gives 800 / 792 ≈ 1.01. Both
            // divide by the longer page side because the grid is square.
            switch (viewModel.CurrentScaleMode)
            {
                case ScaleMode.Fixed:
                    zoom = viewModel.Zoom;
                    break;

                case ScaleMode.ShortSide:
                    zoom = Math.Min(vw, vh) / maxSide;
                    break;

                case ScaleMode.LongSide:
                    zoom = Math.Max(vw, vh) / maxSide;
                    break;


                default:
                    return 0;
            }
            // Clamps a negative zoom to zero so the grid width and height set below are never
            // negative.
            if (zoom < 0) 
                zoom = 0;
            // Writing the zoom back means a later switch to Fixed mode keeps the last fitted zoom.
            viewModel.Zoom = zoom;
            canvasGrid.Width = maxSide * zoom;
            canvasGrid.Height = maxSide * zoom;
            Dispatcher.BeginInvoke(new Action(
                    () =>
                    RedrawStampsForCurrentPage()
                    ), DispatcherPriority.ApplicationIdle);

            return zoom;
        }

        /// <summary>
        /// Draws one search hit as a translucent yellow box with a gold outline on the given
        /// canvas. The rectangle comes in PDF coordinates, where y grows upward from the page
        /// bottom, so the top edge is pageHeight minus (Bottom + Height); with pageHeight 792,
        /// Bottom 700 and Height 12, the top is 80 pt, or 120 px at scale 1.5. Tag holds the hit so
        /// the drawn box can be traced back to it.
        /// </summary>
        private void DrawHighlight(Canvas canvas, PdfRectangle rect, double scale, double pageHeight, SearchHit hit)
        {
            double x = rect.Left * scale;
            double y = (pageHeight - (rect.Bottom + rect.Height)) * scale;
            double width = rect.Width * scale;
            double height = rect.Height * scale;

            // 画像の中央揃えオフセットを計算
            double offsetX = (canvasGrid.Width - imagePage.ActualWidth) / 2.0;
            double offsetY = (canvasGrid.Height - imagePage.ActualHeight) / 2.0;

            Rectangle highlightrect = new Rectangle
            {
                Width = width,
                Height = height,
                Fill = new SolidColorBrush(Color.FromArgb(80, 255, 255, 0)), // 半透明黄
                Stroke = Brushes.Gold,
                StrokeThickness = 1.0,
                Tag = hit
            };

            Canvas.SetLeft(highlightrect, x + offsetX);
            Canvas.SetTop(highlightrect, y + offsetY);

            canvas.Children.Add(highlightrect);
        }

        /// <summary>
        /// Rebuilds the overlay element for one placement ID on canvasOverlay and returns it, or
        /// null when nothing is drawn.
        /// </summary>
        private FrameworkElement RedrawStampForCurrentPage(string ID)
        {
  
            FrameworkElement fe = null;
            DataSet1.DataTableStampPlacementRow row;
            DataSet1.DataTableTextPlacementRow rowtext;
            DataSet1.DataTableRectPlacementRow rowrect;
            if (DataContext is mainViewModel vm)
            {

                // With no current page there is nothing to draw on, so the canvas is left
                // untouched.
                if ((vm.PageVM.CurrentPage == null))
                    return null;
                // The match is found by Tag, which the setter calls receive as the row ID for each
                // element type.
                var existing = canvasOverlay.Children.OfType<FrameworkElement>().FirstOrDefault(e => (string)e.Tag == ID);
                // Reset on each call so that, afterwards, zindex holds the z-order of the element
                // just drawn when that is above zero.
                zindex = 0;

                row = vm.dataSet1.DataTableStampPlacement.FirstOrDefault(r => r.ID == ID);
                if (row != null)
                {


                    // The old element is removed before the page check, so a row moved to another
                    // page loses its element here and gets no replacement.
                    if (existing != null) canvasOverlay.Children.Remove(existing);
                    // The Page column is read through its string form and parsed as an integer
                    // before being compared with the selected page number.
                    if (vm.PageVM.SelectedPage.PageNumber != int.Parse(row["Page"].ToString()))
                        return null;
                    // A stamp row whose image does not load draws nothing here and goes on to the
                    // text and shape lookups.
                    ImageSource imagesource = Imaging.LoadStampImage(row.filename);
                    if (imagesource != null)
                    {
                        string url = row.URL;
                        double width = 0, height = 0;
                        bool transparent = false;
                        int transparentcolor = 0;
                        // Opacity used when no stamp definition row is found.
                        double forecolor = 0.5;

                        // Width and Height are fractions of the rendered page; zero or less leaves
                        // the size at zero, which later means use the stamp's own size.
                        if (row.Width > 0) width = row.Width * imagePage.ActualWidth;
                        if (row.Height > 0) height = row.Height * imagePage.ActualHeight;
                        int rotation = row.Rotation;
                        // Stamp settings come from the permanent stamp table first and the
                        // temporary one second, matched on file name. forecolor is stored as a
                        // percentage, so 50 becomes an opacity of 0.5.
                        DataSet1.DataTableStampRow rowstamp = vm.dataSet1.DataTableStamp.AsEnumerable().FirstOrDefault(r => r.Field<string>("filename") == row.filename);
                        if (rowstamp != null)
                        {

                            transparent = rowstamp.Field<bool>("flgtransparent");
                            transparentcolor = (int)rowstamp.Field<long>("transparentcolor");
                            forecolor = rowstamp.Field<long>("forecolor") / 100.0;
                            // The definition's size, converted with pt2px, is used only when the
                            // placement gives neither width nor height.
                            if (width == 0 && height == 0)
                            {
                                short px = rowstamp.Field<short>("width");
                                short py = rowstamp.Field<short>("height");
                                width = px * pt2px();
                                height = py * pt2px();
                            }

                        }
                        else
                        {
                            DataSet1.DataTableTempStampRow rowtempstamp = vm.dataSet1.DataTableTempStamp.AsEnumerable().FirstOrDefault(r => r.Field<string>("filename") == row.filename);
                            if (rowtempstamp != null)
                            {

                                transparent = rowtempstamp.Field<bool>("flgtransparent");
                                transparentcolor = (int)rowtempstamp.Field<long>("transparentcolor");
                                forecolor = rowtempstamp.Field<long>("forecolor") / 100.0;
                                if (width == 0 && height == 0)
                                {
                                    short px = rowtempstamp.Field<short>("width");
                                    short py = rowtempstamp.Field<short>("height");
                                    width = px * pt2px();
                                    height = py * pt2px();
                                }

                            }
                            else
                            {


                                // With no definition row, the size comes from the image file:
                                // pixels times 72 over the resolution gives points, so a
                                // 300-pixel-wide image at 150 dpi is 144 pt before pt2px converts
                                // it.
                                using (var img = System.Drawing.Image.FromFile(row.filename))
                                {
                                    width = img.Width * 72 / img.HorizontalResolution * pt2px();
                                    height = img.Height * 72 / img.HorizontalResolution * pt2px();
                                }
                            }
                        }
                        // Stamps are anchored at their center: left is offset plus the fraction of
                        // the page width minus half the stamp width. With offset 135, image width
                        // 918, Left 0.5 and width 100, left is 135 + 459 − 50 = 544.
                        double offsetX = (canvasGrid.Width - imagePage.ActualWidth) / 2.0;
                        double offsetY = (canvasGrid.Height - imagePage.ActualHeight) / 2.0;
                        double left = offsetX + row.Left * imagePage.ActualWidth - width / 2;
                        double top = offsetY + row.Top * imagePage.ActualHeight - height / 2;
                        int zindex1 = row.zindex;
                        if (zindex < zindex1)
                            zindex = zindex1;
                        fe = setStampToCanvasOL(imagesource, width, height, left, top, row.ID, rotation, zindex1, forecolor, transparent, transparentcolor, true, true, url);



                        return fe;
                    }
                }

                // Text rows are anchored at their top-left corner, so no half-size is subtracted
                // from left and top.
                rowtext = vm.dataSet1.DataTableTextPlacement.FirstOrDefault(r => r.ID == ID);
                if (rowtext != null)
                {
                    if (existing != null) canvasOverlay.Children.Remove(existing);
                    if (vm.PageVM.SelectedPage.PageNumber != int.Parse(rowtext["Page"].ToString()))
                        return null;
                    string url = rowtext.URL;
                    string id = rowtext.ID;
                    string font = rowtext.Font;
                    string? text = rowtext.Text;
                    if (string.IsNullOrEmpty(text))
                    {
                        text = rowtext.FieldName ?? "";
                    }
                    double offsetX = (canvasGrid.Width - imagePage.ActualWidth) / 2.0;
                    double offsetY = (canvasGrid.Height - imagePage.ActualHeight) / 2.0;
                    double left = offsetX + rowtext.Left * imagePage.ActualWidth;
                    double top = offsetY + rowtext.Top * imagePage.ActualHeight;
                    // Converts the stored point size to 96-dpi pixels; 12 pt becomes 16 px.
                    double fontsize = rowtext.Size * 96.0 / 72;
                    int forecolor1 = rowtext.ColorARGB;
                    int backcolor1 = rowtext.BackColorARGB;
                    double width = rowtext.Width * imagePage.ActualWidth;
                    double height = rowtext.Height * imagePage.ActualHeight;
                    width = rowtext.Width;
                    height = rowtext.Height;
                    int rotation = rowtext.Rotation;

                    // Colors are packed as ARGB in an int, alpha in the top byte; each byte cast
                    // keeps the low eight bits of the shift, so 0xFF0000FF gives an opaque blue.
                    Color textColor = Color.FromArgb(
                        (byte)(forecolor1 >> 24),
                        (byte)(forecolor1 >> 16),
                        (byte)(forecolor1 >> 8),
                        (byte)(forecolor1 >> 0)
                    );

                    Color backgroundColor = Color.FromArgb(
                        (byte)(backcolor1 >> 24),
                        (byte)(backcolor1 >> 16),
                        (byte)(backcolor1 >> 8),
                        (byte)(backcolor1 >> 0)
                    );
                    SolidColorBrush forecolor = new SolidColorBrush(textColor);
                    SolidColorBrush backcolor = new SolidColorBrush(backgroundColor);
                    double opacity = 1.0;
                    // A text box whose text and background are both fully transparent is shown
                    // gray on pink at half opacity; when only one color is transparent, gray text
                    // or a transparent background is used instead.
                    if ((textColor.A == 0) && (backgroundColor.A == 0))
                    {
                        forecolor = Brushes.Gray;
                        backcolor = Brushes.Pink;
                        opacity = 0.5;
                    }
                    else
                    {
                        if (textColor.A == 0)
                            forecolor = Brushes.Gray;
                        if (backgroundColor.A == 0)
                            backcolor = Brushes.Transparent;
                    }
                    // Style is a bit set: 1 is bold, 2 italic and 4 underline, so a value of 5
                    // gives bold underlined text.
                    short style = rowtext.Style;
                    bool isBold = (style & 0x01) != 0;
                    bool isItalic = (style & 0x02) != 0;
                    bool isUnderline = (style & 0x04) != 0;
                    double linespacing = rowtext.LineSpacing;
                    int zindex1 = rowtext.zindex;
                    if (zindex < zindex1)
                        zindex = zindex1;
                    // BlockLineHeight makes every line exactly font size times line spacing apart,
                    // whatever glyphs the line holds.
                    var textBlock = new TextBlock
                    {
                        Text = text,
                        FontFamily = new FontFamily(font),
                        FontSize = fontsize,
                        Foreground = forecolor,
                        FontWeight = isBold ? FontWeights.Bold : FontWeights.Normal,
                        FontStyle = isItalic ? FontStyles.Italic : FontStyles.Normal,
                        TextDecorations = isUnderline ? TextDecorations.Underline : null,
                        Background = backcolor,
                        LineHeight = fontsize * linespacing,
                        LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                        Opacity = opacity
                    };
                    fe = setTextblockToCanvasOL(textBlock, width, height, left, top, id, rotation, zindex1, true, true, url);




                    return fe;
                }

                // Shape rows reuse columns: Size holds opacity and Style holds stroke thickness.
                // "Rect" and any unknown type draw a rectangle, while "PolyLine" draws nothing and
                // the method returns null.
                rowrect = vm.dataSet1.DataTableRectPlacement.FirstOrDefault(r => r.ID == ID);
                if (rowrect != null)
                {
                    if (existing != null) canvasOverlay.Children.Remove(existing);
                    if (vm.PageVM.SelectedPage.PageNumber != int.Parse(rowrect["Page"].ToString()))
                        return null;
                    switch (rowrect.ShapeType)
                    {
                        case "Rect":
                        default:
                            {
                                string id = rowrect.ID;
                                string url = rowrect.URL;
                                double offsetX = (canvasGrid.Width - imagePage.ActualWidth) / 2.0;
                                double offsetY = (canvasGrid.Height - imagePage.ActualHeight) / 2.0;
                                double left = offsetX + rowrect.Left * imagePage.ActualWidth;
                                double top = offsetY + rowrect.Top * imagePage.ActualHeight;
                                double opacity = rowrect.Size;
                                int forecolor = rowrect.ColorARGB;
                                double width = rowrect.Width * imagePage.ActualWidth;
                                double height = rowrect.Height * imagePage.ActualHeight;
                                int rotation = rowrect.Rotation;
                                int zindex1 = rowrect.zindex;
                                if (zindex < zindex1)
                                    zindex = zindex1;
                                // Rectangles and ellipses are centered on their stored point, like
                                // stamps.
                                left = left - width / 2;
                                top = top - height / 2;


                                // Only the red, green and blue bytes are taken; the alpha byte is
                                // dropped, so shape colors are always opaque and transparency
                                // comes from Opacity alone.
                                byte r = (byte)((forecolor >> 16) & 0xFF);
                                byte g = (byte)((forecolor >> 8) & 0xFF);
                                byte b = (byte)((forecolor >> 0) & 0xFF);
                                SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(255, r, g, b));
                                short strokeThickness = rowrect.Style;
                                Rectangle rectangle = new Rectangle
                                {
                                    Height = height,
                                    Width = width,
                                    Stroke = brush,
                                    StrokeThickness = strokeThickness,
                                    Fill = brush,        // 塗りつぶしブラシ
                                    Opacity = opacity,
                                    Focusable = true,
                                    Tag = id

                                };
                                // Opacity zero means outline only: the fill becomes transparent
                                // and opacity is reset to 1, so the stroke draws at full strength.
                                if (opacity == 0)
                                {
                                    rectangle.Fill = Brushes.Transparent;
                                    rectangle.Opacity = 1;
                                }
                                fe = setRectangleToCanvasOL(rectangle, left, top, id, rotation, zindex1, url, true, true);


                                return fe;
                            }
                        // Same layout and color rules as the rectangle case, drawn as an ellipse.
                        case "Ellipse":
                            {
                                string id = rowrect.ID;
                                string url = rowrect.URL;
                                double offsetX = (canvasGrid.Width - imagePage.ActualWidth) / 2.0;
                                double offsetY = (canvasGrid.Height - imagePage.ActualHeight) / 2.0;
                                double left = offsetX + rowrect.Left * imagePage.ActualWidth;
                                double top = offsetY + rowrect.Top * imagePage.ActualHeight;
                                double opacity = rowrect.Size;
                                int forecolor = rowrect.ColorARGB;
                                double width = rowrect.Width * imagePage.ActualWidth;
                                double height = rowrect.Height * imagePage.ActualHeight;
                                int rotation = rowrect.Rotation;
                                int zindex1 = rowrect.zindex;
                                if (zindex < zindex1)
                                    zindex = zindex1;
                                left = left - width / 2;
                                top = top - height / 2;


                                byte r = (byte)((forecolor >> 16) & 0xFF);
                                byte g = (byte)((forecolor >> 8) & 0xFF);
                                byte b = (byte)((forecolor >> 0) & 0xFF);

                                SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(255, r, g, b));
                                short strokeThickness = rowrect.Style;
                                Ellipse ellipse = new Ellipse
                                {
                                    Height = height,
                                    Width = width,
                                    Stroke = brush,
                                    StrokeThickness = strokeThickness,
                                    Fill = brush,        // 塗りつぶしブラシ
                                    Opacity = opacity,
                                    Focusable = true,
                                    Tag = id

                                };
                                // As with rectangles, zero opacity gives a transparent fill with a
                                // fully opaque outline.
                                if (opacity == 0)
                                {
                                    ellipse.Fill = Brushes.Transparent;
                                    ellipse.Opacity = 1;
                                }
                                fe = setEllipseToCanvasOL(ellipse, left, top, id, rotation, zindex1, url, true, true);
                                return fe;
                            }
                        // For lines, Left and Top are the start point and the Width and Height
                        // columns are the end point, all as page fractions, with no centering.
                        // With offset 135, image width 918 and Width 0.75, X2 is 135 + 688.5 =
                        // 823.5.
                        case "Line":
                            {
                                string id = rowrect.ID;
                                double offsetX = (canvasGrid.Width - imagePage.ActualWidth) / 2.0;
                                double offsetY = (canvasGrid.Height - imagePage.ActualHeight) / 2.0;
                                double left = offsetX + rowrect.Left * imagePage.ActualWidth;
                                double top = offsetY + rowrect.Top * imagePage.ActualHeight;
                                double right = offsetX + rowrect.Width * imagePage.ActualWidth;
                                double bottom = offsetY + rowrect.Height * imagePage.ActualHeight;

                                double opacity = rowrect.Size;
                                int forecolor = rowrect.ColorARGB;

                                short strokeThickness = rowrect.Style;
                                int rotation = rowrect.Rotation;


                                string url = rowrect.URL;
                                int zindex1 = rowrect.zindex;
                                if (zindex < zindex1)
                                    zindex = zindex1;


                                byte r = (byte)((forecolor >> 16) & 0xFF);
                                byte g = (byte)((forecolor >> 8) & 0xFF);
                                byte b = (byte)((forecolor >> 0) & 0xFF);

                                SolidColorBrush brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, r, g, b));
                                Line line = new Line()
                                {
                                    X1 = left,
                                    Y1 = top, // px
                                    X2 = right,
                                    Y2 = bottom,
                                    Stroke = brush,
                                    StrokeThickness = strokeThickness,
                                    Opacity = opacity,
                                    Tag = id
                                };
                                // No rotation is passed for lines, and the z-order is read
                                // straight from the row.
                                fe = setLineToCanvasOL(line, left, top,
          right, bottom, id, url, rowrect.zindex, true);
                                return fe;
                            }
                        case "PolyLine": break;
                    }


                }
            }
            // Also reached when the data context is not the main view model, when no table holds
            // the ID, or for a PolyLine row.
            return null;
        }


    }

}
