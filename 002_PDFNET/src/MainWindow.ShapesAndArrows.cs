/*
 * Creates and edits the drawn annotations on the PDF overlay canvas: rectangles, lines with end
 * caps, and image stamps. StartRectangle places a new dashed rectangle on canvasOverlay, using the
 * default colour, opacity and stroke held in the view model. Each double-click handler looks up
 * the shape's data row by the string in its Tag and logs a JSON snapshot of the row for undo. It
 * then opens one modeless property window per shape kind, whose events write page-relative values
 * back into the row and redraw the shape. DrawArrowLine reads a line's cap code from the row's URL
 * column, adds arrowheads or caps as separate Paths sharing the line's Tag, and shortens the line
 * under arrowheads.
 */
using BarcodeStandard;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfiumViewer;
using QRCoder;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics.Arm;
using System.Security.Cryptography;
using System.Transactions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using static System.Net.WebRequestMethods;
using static System.Windows.Forms.AxHost;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;

namespace PDFNET
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Begins a new rectangle at startPoint with a 1×1 size. Its look comes from the view-model
        /// defaults RectLine, RectColor and RectOpacity, which the rectangle editor's default
        /// checkbox can overwrite when it closes.
        /// </summary>
        private void StartRectangle(Point startPoint)
        {
            // Store the start point for the rectangle
            RectStartPoint = startPoint;

            // Create a new rectangle shape for the rectangle visual
            int w = viewModel.RectLine;
            SolidColorBrush brshdraw = new SolidColorBrush(viewModel.RectColor);
            double op = viewModel.RectOpacity;
            tempRect = new Rectangle
            {
                Height = 1,
                Width = 1,
                Stroke = Brushes.Black,
                StrokeThickness = w,
                Fill = brshdraw,
                Focusable = true,
                Opacity = op
            };

            // Make the line dotted (example: 4px dash, 4px gap)
            tempRect.StrokeDashArray = new DoubleCollection { 4, 4 };
            tempRect.StrokeDashOffset = 0;
            // An opacity of 0 would hide the whole element, stroke included. Instead the fill is
            // made transparent and the element is kept at full opacity, so the dashed outline
            // stays visible.
            if (op == 0)
            {
                tempRect.Fill = Brushes.Transparent;
                tempRect.Opacity = 1;
            }
            // A fresh GUID string identifies the shape. The double-click handlers compare it with
            // an open editor's TargetId and look up the data row whose ID equals it.
            tempRect.Tag = Guid.NewGuid().ToString();
            MoveProperties.SetIsMovable(tempRect, true);
            ResizeProperties.SetIsResizable(tempRect, true);
            // Focusing the rectangle makes it the only selection, and marking the event handled
            // keeps it from routing any further.
            tempRect.GotFocus += (s, e) =>
            {
                SelectSingle((FrameworkElement)s);
                e.Handled = true; // Stop other handlers from running
            };
            tempRect.MouseRightButtonUp += Element_MouseRightButtonUp;
            tempRect.LostFocus += (s, e) =>
            {
                ClearStampsAdorners();
            };
            Canvas.SetLeft(tempRect, startPoint.X);
            Canvas.SetTop(tempRect, startPoint.Y);
            // A very high Z-index keeps the new rectangle drawn above canvas children with lower Z
            // values.
            Panel.SetZIndex(tempRect, 1000000);
            // Add the rectangle to the canvas
            canvasOverlay.Children.Add(tempRect);
            var transformGroup = new TransformGroup();

            // Rotation
            var rotate = new RotateTransform(0);
            // The centre is taken from the current 1×1 size, so it is (0.5, 0.5) here and is not
            // recomputed in this method when the rectangle's size changes.
            rotate.CenterX = tempRect.Width / 2;
            rotate.CenterY = tempRect.Height / 2;
            transformGroup.Children.Add(rotate);
            

            // Translation (for moving)
            var translate = new TranslateTransform();
            // Rotation is added before translation, so the shape is turned about its centre point
            // first and the translation then moves the rotated result.
            transformGroup.Children.Add(translate);

            // Attach both to the rectangle element
            tempRect.RenderTransform = transformGroup;

            // Enable dragging
            EnableDrag(tempRect);
        }

        /// <summary>
        /// Opens, or brings forward, the property window for a rectangle or ellipse; both kinds use
        /// the rectangle table. Only one rectangle editor exists at a time. If it already edits
        /// this shape's Tag it is activated; otherwise it is closed and a new one is built for this
        /// shape.
        /// </summary>
        private void HandleRectDoubleClick(object sender)
        {
            var r = sender as FrameworkElement;
            if (!(sender is Rectangle) && !(sender is Ellipse)) return;
            if (_rectEditor != null)
            {
                if (_rectEditor.TargetId == r.Tag as string)
                {
                    _rectEditor.Activate();
                    return;
                }
                else
                {
                    _rectEditor.Close();
                    _rectEditor = null;
                }
            }
            var editor = new RectanglePropertyWindow(viewModel) { Owner = this };
            _rectEditor = editor;
            string targetid = r.Tag as string;
            // The shape's Tag must equal a row ID in DataTableRectPlacement. With no match the
            // method returns before any event is wired or the window is shown.
            var row = viewModel.dataSet1.DataTableRectPlacement
                          .FirstOrDefault(r => r.ID == targetid);
            if (row == null) return;
            // The whole row is serialised to JSON before any change and logged as an EditRect
            // entry; the returned index is kept in undoIndex.
            string snapshot = Newtonsoft.Json.JsonConvert.SerializeObject(row.ItemArray);
            viewModel.undoIndex = viewModel.Add2logRow("EditRect",
             viewModel.dataSet1.DataTableRectPlacement.TableName, row.ID,
             null, snapshot, null); 
            viewModel.SelectedRectRow = row;

            // The view-model values are filled from the row's text, so a field that does not parse
            // leaves the previous value in place.
            if (double.TryParse(row["Size"].ToString(), out double sizenum))
            {
                viewModel.SizeVM = sizenum;
            }
            if (int.TryParse(row["ColorARGB"].ToString(), out int colornum))
            {
                // The alpha byte is forced to 255, so the colour handed to the editor is always
                // opaque; for example, a stored 0x00FF0000 becomes 0xFFFF0000. Opacity is kept
                // separately in Size, which the opacity handler below writes as a 0–1 fraction.
                colornum = (colornum | unchecked((int)0xFF000000));
                viewModel.ColorVM = colornum;
            }
            if (short.TryParse(row["Style"].ToString(), out short thicknessnum))
            {
                viewModel.ThicknessVM = thicknessnum;
            }
            viewModel.UrlVM = row["URL"].ToString();

            PresentationSource source = PresentationSource.FromVisual(this);
            double dpiScaleX = 1.0, dpiScaleY = 1.0;
            if (source != null)
            {
                dpiScaleX = source.CompositionTarget.TransformFromDevice.M11;
                dpiScaleY = source.CompositionTarget.TransformFromDevice.M22;
            }
            // Page size in PDF points (72 per inch) is converted to millimetres: a width of 595 pt
            // gives 595 × 25.4 / 72 ≈ 209.9 mm.
            double pageWidthMm = viewModel.PageVM.SelectedPage.WidthPt * 25.4 / 72;
            double pageHeightMm = viewModel.PageVM.SelectedPage.HeightPt * 25.4 / 72;

            // Convert for UI (mm, not cm!)
            double _widthmm = row.Width * pageWidthMm;
            double _heightmm = row.Height * pageHeightMm;
            // The row keeps Left/Top as the shape's centre and Width/Height as fractions of the
            // page, while the editor works with the top-left corner in mm. For Left 0.5, Width 0.2
            // and a 210 mm page, the width is 42 mm and the left edge is (0.5 − 0.1) × 210 = 84
            // mm.
            double _leftmm = (row.Left - row.Width / 2) * pageWidthMm;
            double _topmm = (row.Top - row.Height / 2) * pageHeightMm;
            double _opacity = row.Size;
            int _linestyle = row.Style;
            int rgb = row.ColorARGB;
            string _url = row.URL;
            var _color = System.Windows.Media.Color.FromArgb(
                            (byte)(rgb >> 24),
                            (byte)(rgb >> 16),
                            (byte)(rgb >> 8),
                            (byte)(rgb)
                        );
            // The handlers are held in named variables so that the same delegate instances can be
            // removed again in the Closed handler.
            Action<double, double, double, double> valueHandler = null;
            valueHandler = (left, top, width, height) =>
            {
                // This reverses the conversion above: mm go back to page fractions, and the corner
                // is moved back to the centre. Left 84 and width 42 on a 210 mm page give (84 +
                // 21) / 210 = 0.5. Left and Top are stored as float, Width and Height as double.
                double newWidthRatio = width / pageWidthMm;
                double newHeightRatio = height / pageHeightMm;
                double newLeftRatio = (left + width / 2) / pageWidthMm;
                double newTopRatio = (top + height / 2) / pageHeightMm;
                row.Left = (float)newLeftRatio;
                row.Top = (float)newTopRatio;
                row.Width = newWidthRatio;
                row.Height = newHeightRatio;

                // Each edit writes straight into the row, redraws the shape from the row and
                // selects the new element, so the canvas follows the editor live.
                SelectSingle(RedrawStampForCurrentPage(row.ID));

            };
            editor.ValueChanged += valueHandler;
            Action<int> colorHandler = rgb =>
            {
                row.ColorARGB = rgb;
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };
            editor.ColorSelected += colorHandler;
            Action<int> styleHandler = ls =>
            {
                row.Style = (short)ls;
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };
            editor.lineStyleChanged += styleHandler;
            Action<double> opacityHandler = op =>
            {
                // The editor reports a percentage; 35 becomes 0.35 in the Size column.
                double realOpacity = op / 100.0;  // Assume op = 35 for 35%
                row.Size = realOpacity;
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };
            editor.RectOpacity += opacityHandler;
            Action<string> urlHandler = url =>
            {
                row.URL = url;
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };
            editor.URLChanged += urlHandler;
            // On close the handlers are detached and the single-editor slot is freed, so the next
            // double-click builds a new window.
            editor.Closed += (s, e) =>
            {
                editor.ValueChanged -= valueHandler;
                editor.ColorSelected -= colorHandler;
                editor.lineStyleChanged -= styleHandler;
                editor.RectOpacity -= opacityHandler;
                editor.URLChanged -= urlHandler;
                _rectEditor = null;
                // With the default checkbox ticked, the last edited opacity, stroke and colour
                // become the defaults StartRectangle reads for new rectangles. The stroke box text
                // must be a whole number for int.Parse.
                if (editor.checkbox_defaultValue.IsChecked == true)
                {
                    viewModel.RectOpacity = viewModel.SizeVM;
                    viewModel.RectLine = int.Parse(editor.StrokeThicknessBox.Text.ToString()); ;
                    int argb = viewModel.ColorVM;
                    // ColorVM is an ARGB int, and shifting and masking splits it into its four
                    // bytes; for example, 0xFF336699 gives A 255, R 0x33, G 0x66, B 0x99.
                    byte A = (byte)((argb >> 24) & 0xFF);
                    byte R = (byte)((argb >> 16) & 0xFF);
                    byte G = (byte)((argb >> 8) & 0xFF);
                    byte B = (byte)(argb & 0xFF);
                    viewModel.RectColor = Color.FromArgb(A, R, G, B);
                }
            };
            editor.SetTarget(row.ID);
            // Initial values are passed once the window has loaded, and the mm figures are
            // truncated to whole numbers, so 84.7 mm shows as 84.
            editor.Loaded += (s, e) =>
            {
                editor.SetInitialValues((int)_leftmm, (int)_topmm, (int)_widthmm, (int)_heightmm);
            };
            editor.WindowStartupLocation = WindowStartupLocation.Manual;

            // Screen-anchored positioning in WPF DIUs
            System.Drawing.Point mouse = System.Windows.Forms.Control.MousePosition;
            // MousePosition is in device pixels, and TransformFromDevice scales it to WPF units.
            // At 150% display scaling M11 is about 0.667, so pixel 1500 becomes 1000.
            double mouseX = mouse.X * dpiScaleX;
            double mouseY = mouse.Y * dpiScaleY;
            // The window opens 200 units left of and 20 below the pointer and is then clamped into
            // the working area with a 10-unit margin. This is the same calculation as
            // PropertyWindowOpeningPosition.
            double left = mouseX - 200;
            double top = mouseY + 20;

            var screen = System.Windows.Forms.Screen.FromPoint(mouse);
            double screenRight = screen.WorkingArea.Right * dpiScaleX;
            double screenBottom = screen.WorkingArea.Bottom * dpiScaleY;
            double screenLeft = screen.WorkingArea.Left * dpiScaleX;

            double win_width = editor.Width;
            double win_height = editor.Height;

            if (left < screenLeft)
                left = screenLeft + 10;
            // The right-edge check runs after the left one, so for a window wider than the screen
            // the right edge wins. The top edge is not clamped.
            if ((left + win_width) > screenRight)
                left = screenRight - win_width - 10;
            if ((top + win_height) > screenBottom)
                top = screenBottom - win_height - 10;

            editor.Left = left;
            editor.Top = top;
            editor.Show();
        }
        /// <summary>
        /// Opens the property window for a Line, reusing or replacing the single line editor the
        /// same way as for rectangles. Line rows also live in DataTableRectPlacement, and the
        /// line's cap code is kept in the row's URL column.
        /// </summary>
        private void HandleLineDoubleClick(object sender)
        {
            var line = sender as System.Windows.Shapes.Line;
            if (line == null) return;
            if (_lineEditor != null)
            {
                if (_lineEditor.TargetId == line.Tag as string)
                {
                    _lineEditor.Activate();
                    return;
                }
                else
                {
                    _lineEditor.Close();
                    _lineEditor = null;
                }
            }
            var editor = new LinePropertyWindow(viewModel);
            _lineEditor = editor;

            // Closed is wired before the row lookup. Setting each delegate member to null drops
            // every subscriber on it at once.
            editor.Closed += (s, e) =>
            {
                editor.ValueChanged = null;
                editor.ColorSelected = null;
                editor.lineThicknessChanged = null;
                editor.OpacityChanged = null;
                editor.ArrowChanged = null;
                _lineEditor = null;
                // As with rectangles, ticking the default box makes the edited opacity, thickness
                // and colour the defaults for new lines.
                if (editor.checkbox_defaultValue.IsChecked == true)
                {
                    viewModel.LineOpacity = viewModel.SizeVM;
                    viewModel.LineThickness = int.Parse(editor.StrokeThicknessBox.Text.ToString()); ;
                    int argb = viewModel.ColorVM;
                    byte A = (byte)((argb >> 24) & 0xFF);
                    byte R = (byte)((argb >> 16) & 0xFF);
                    byte G = (byte)((argb >> 8) & 0xFF);
                    byte B = (byte)(argb & 0xFF);
                    viewModel.LineColor = Color.FromArgb(A, R, G, B);
                    // The chosen start and end caps are folded into one code by GenerateArrowUrl
                    // and stored as the default LineURL. A missing selection counts as
                    // LineCap.None.
                    LineCap startCap = (editor.StartArrow.SelectedItem as LineCapItem)?.Cap ?? LineCap.None;
                    LineCap endCap = (editor.EndArrow.SelectedItem as LineCapItem)?.Cap ?? LineCap.None;
                    string code = viewModel.GenerateArrowUrl(startCap, endCap);
                    viewModel.LineURL = code;
                }
            };

            editor.Owner = this;
            var id = (line.Tag as string);
            var row = viewModel.dataSet1.DataTableRectPlacement
                          .FirstOrDefault(r => r.ID == id);
            if (row == null) return;
            string snapshot = Newtonsoft.Json.JsonConvert.SerializeObject(row.ItemArray);
            viewModel.undoIndex = viewModel.Add2logRow("EditLine",
             viewModel.dataSet1.DataTableRectPlacement.TableName, row.ID,
             null, snapshot, null);
            viewModel.SelectedRectRow = row;

            if (double.TryParse(row["Size"].ToString(), out double sizenum))
            {
                viewModel.SizeVM = sizenum;
            }
            if (int.TryParse(row["ColorARGB"].ToString(), out int colornum))
            {
                colornum = (colornum | unchecked((int)0xFF000000));
                viewModel.ColorVM = colornum;
            }
            if (short.TryParse(row["Style"].ToString(), out short thicknessnum))
            {
                viewModel.ThicknessVM = thicknessnum;
            }
            viewModel.UrlVM = row["URL"].ToString();
            double pageWidthMm = viewModel.PageVM.SelectedPage.WidthPt * 25.4 / 72;
            double pageHeightMm = viewModel.PageVM.SelectedPage.HeightPt * 25.4 / 72;
            // Convert for UI (mm, not cm!)
            double _widthmm = row.Width * pageWidthMm;
            double _heightmm = row.Height * pageHeightMm;
            // Unlike rectangles, Left and Top are used without a half-width shift; the page
            // fractions map directly to millimetres here and back again in ValueChanged.
            double _leftmm = row.Left * pageWidthMm;
            double _topmm = row.Top * pageHeightMm;
            double _opacity = row.Size;
            int _linestyle = row.Style;
            int rgb = row.ColorARGB;
            string _url = row.URL;
            var _color = System.Windows.Media.Color.FromArgb(
                            (byte)(rgb >> 24),
                            (byte)(rgb >> 16),
                            (byte)(rgb >> 8),
                            (byte)(rgb)
                        );
            editor.ValueChanged += (left, top, width, height) =>
            {
                double newWidthRatio = width / pageWidthMm;
                double newHeightRatio = height / pageHeightMm;
                double newLeftRatio = left / pageWidthMm;
                double newTopRatio = top / pageHeightMm;
                row.Left = (float)newLeftRatio;
                row.Top = (float)newTopRatio;
                row.Width = newWidthRatio;
                row.Height = newHeightRatio;
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };
            editor.ColorSelected += rgb =>
            {
                row.ColorARGB = rgb;
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };
            editor.lineThicknessChanged += _linestyle =>
            {
                row.Style = (short)_linestyle;
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };
            editor.OpacityChanged += _opacity =>
            {
                // The editor sends a percentage, which becomes a 0–1 fraction: 55 becomes 0.55 in
                // Size.
                double realOpacity = _opacity / 100.0;  // Assume op = 55 for 55%
                row.Size = realOpacity;
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };
            // The editor sends the cap code as a string. DrawArrowLine reads it back from this
            // column through ParseArrowUrl when it is called without a URL.
            editor.ArrowChanged += url =>
            {
                row.URL = url;
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };
            editor.SetTarget(row.ID);
            editor.Loaded += (s, e) =>
            {
                // Unlike the rectangle editor, the line editor also receives the stored URL, that
                // is, the cap code.
                editor.SetInitialValues((int)_leftmm, (int)_topmm, (int)_widthmm, (int)_heightmm, _url);
            };
            // The position comes from the shared helper instead of the inline calculation used by
            // the rectangle and stamp handlers.
            editor.WindowStartupLocation = WindowStartupLocation.Manual;
            (editor.Left, editor.Top) = PropertyWindowOpeningPosition(editor.Width, editor.Height);
            editor.Show();
        }
        /// <summary>
        /// Returns a top-left corner in WPF units for a window of the given size, 200 units left of
        /// and 20 below the mouse. The corner is moved inside the current screen's working area
        /// with a 10-unit margin on the left, right and bottom edges. If this window has no
        /// presentation source yet, a scale of 1 is used.
        /// </summary>
        private (double left, double top) PropertyWindowOpeningPosition(double editorWidth, double editorHeight)
        {
            // Get WPF DPI
            var source = PresentationSource.FromVisual(this);
            double dpiScaleX = 1.0, dpiScaleY = 1.0;
            if (source != null)
            {
                // M11 and M22 of TransformFromDevice are the pixel-to-unit factors for X and Y.
                dpiScaleX = source.CompositionTarget.TransformFromDevice.M11;
                dpiScaleY = source.CompositionTarget.TransformFromDevice.M22;
            }

            System.Drawing.Point mouse = System.Windows.Forms.Control.MousePosition;
            double mouseX = mouse.X * dpiScaleX;
            double mouseY = mouse.Y * dpiScaleY;
            double left = mouseX - 200;
            double top = mouseY + 20;

            var screen = System.Windows.Forms.Screen.FromPoint(mouse);
            double screenRight = screen.WorkingArea.Right * dpiScaleX;
            double screenBottom = screen.WorkingArea.Bottom * dpiScaleY;
            double screenLeft = screen.WorkingArea.Left * dpiScaleX;

            double windowWidth = editorWidth;
            double windowHeight = editorHeight;
            // Example at 100% scaling with a working area 1920 wide: mouse x 1900 gives left 1700.
            // A 400-wide window would then reach 2100, so left becomes 1920 − 400 − 10 = 1510.
            if (left < screenLeft)
                left = screenLeft + 10;
            if ((left + windowWidth) > screenRight)
                left = screenRight - windowWidth - 10;
            if ((top + windowHeight) > screenBottom)
                top = screenBottom - windowHeight - 10;

            return (left, top);
        }
        /// <summary>
        /// Builds an open V arrowhead whose tip sits near (x2, y2) and points away from (x1, y1).
        /// The tip is pulled back along the line by the stroke thickness, the base centre lies size
        /// further back, and the two wings sit size/2 to either side of it. For (0,0)→(100,0),
        /// thickness 2 and size 8: tip (98,0), base (90,0), wings (90,−4) and (90,4).
        /// </summary>
        public static Path CreateOpenArrow(double x1, double y1, double x2, double y2, double size, Brush brush, double thickness, double opacity, object tag)
        {
            double angle = Math.Atan2(y2 - y1, x2 - x1);

            // Back off arrowhead by the stroke thickness
            double backOff = thickness;

            double arrowX2 = x2 - backOff * Math.Cos(angle);
            double arrowY2 = y2 - backOff * Math.Sin(angle);

            double backX = arrowX2 - size * Math.Cos(angle);
            double backY = arrowY2 - size * Math.Sin(angle);

            // Adding (sin, −cos) times size/2 steps perpendicular to the line direction; the right
            // wing uses the opposite sign.
            double leftX = backX + (size / 2) * Math.Sin(angle);
            double leftY = backY - (size / 2) * Math.Cos(angle);

            double rightX = backX - (size / 2) * Math.Sin(angle);
            double rightY = backY + (size / 2) * Math.Cos(angle);

            // Open arrow (V shape)
            var pf = new PathFigure { StartPoint = new Point(leftX, leftY) };
            pf.Segments.Add(new LineSegment(new Point(arrowX2, arrowY2), isStroked: true));
            pf.Segments.Add(new LineSegment(new Point(rightX, rightY), isStroked: true));

            var pg = new PathGeometry();
            pg.Figures.Add(pf);

            // Only Stroke is set, so the V is drawn as two stroked segments with no fill. The tag
            // ties the Path to its line, so DrawArrowLine can find and remove it.
            var path = new System.Windows.Shapes.Path { Data = pg };
            path.Stroke = brush;
            path.StrokeThickness = thickness;
            path.Tag = tag;
            path.Opacity = opacity;
            return path;
        }
        /// <summary>
        /// Uses the same geometry as CreateOpenArrow but draws a closed triangle, tip–left–right,
        /// that is both filled and stroked with the brush.
        /// </summary>
        public static Path CreateClosedArrow(double x1, double y1, double x2, double y2, double size, Brush brush, double thickness, double opacity, object tag)
        {
            double angle = Math.Atan2(y2 - y1, x2 - x1);

            // Back off arrowhead tip by the stroke thickness
            double backOff = thickness;

            double arrowX2 = x2 - backOff * Math.Cos(angle);
            double arrowY2 = y2 - backOff * Math.Sin(angle);

            double backX = arrowX2 - size * Math.Cos(angle);
            double backY = arrowY2 - size * Math.Sin(angle);

            double leftX = backX + (size / 2) * Math.Sin(angle);
            double leftY = backY - (size / 2) * Math.Cos(angle);

            double rightX = backX - (size / 2) * Math.Sin(angle);
            double rightY = backY + (size / 2) * Math.Cos(angle);

            // Filled solid arrow (triangle)
            var pf = new PathFigure { StartPoint = new Point(arrowX2, arrowY2) };
            pf.Segments.Add(new LineSegment(new Point(leftX, leftY), true));
            pf.Segments.Add(new LineSegment(new Point(rightX, rightY), true));
            pf.IsClosed = true;

            var pg = new PathGeometry();
            pg.Figures.Add(pf);

            var path = new System.Windows.Shapes.Path { Data = pg };
            path.Fill = brush;
            path.Stroke = brush;
            path.StrokeThickness = thickness;
            path.Tag = tag;
            path.Opacity = opacity;
            return path;
        }
        /// <summary>
        /// Draws a filled circle of diameter thickness + 4 whose centre sits half a diameter back
        /// from (x2, y2), so its rim touches the endpoint. Thickness 2 gives diameter 6, centred 3
        /// units before the end. The outline width is fixed at 1.
        /// </summary>
        public static Path CreateRoundCap(double x1, double y1, double x2, double y2, double thickness, Brush brush, double opacity, object tag)
        {
            double capSize = thickness + 4;
            double angle = Math.Atan2(y2 - y1, x2 - x1);
            double px = x2 - (capSize / 2) * Math.Cos(angle);
            double py = y2 - (capSize / 2) * Math.Sin(angle);
            EllipseGeometry ellipse = new EllipseGeometry(new Point(px, py), capSize / 2, capSize / 2);
            Path path = new System.Windows.Shapes.Path { Data = ellipse };
            path.Fill = brush;
            path.Stroke = brush;
            path.StrokeThickness = 1;
            path.Tag = tag;
            path.Opacity = opacity;
            return path;
        }
        /// <summary>
        /// Square counterpart of CreateRoundCap: a square of side thickness + 4 centred at the same
        /// point. It is axis-aligned and not rotated to the line's direction.
        /// </summary>
        public static Path CreateSquareCap(double x1, double y1, double x2, double y2, double thickness, Brush brush, double opacity, object tag)
        {
            double capSize = thickness + 4;
            double angle = Math.Atan2(y2 - y1, x2 - x1);
            double px = x2 - (capSize / 2) * Math.Cos(angle);
            double py = y2 - (capSize / 2) * Math.Sin(angle);
            RectangleGeometry square = new RectangleGeometry(new Rect(px - capSize / 2, py - capSize / 2, capSize, capSize));
            var path = new System.Windows.Shapes.Path { Data = square };
            path.Fill = brush;
            path.Stroke = brush;
            path.StrokeThickness = 1;
            path.Tag = tag;
            path.Opacity = opacity;
            return path;
        }
        /// <summary>
        /// Adds cap shapes for both ends of a line to the canvas and shortens the line under
        /// arrowheads. Caps are separate Paths tagged with the line's Tag, so old ones are removed
        /// first. When URL is not given, the cap code is read from the line's data row.
        /// </summary>
        public void DrawArrowLine(Canvas canvas, Line line, string URL = null)
        {
            double opacity = line.Opacity;

            // Remove existing arrowhead paths with the same tag
            foreach (var oldPath in canvas.Children.OfType<Path>().ToList())
            {
                if (oldPath.Tag != null && oldPath.Tag.Equals(line.Tag))
                    canvas.Children.Remove(oldPath);
            }

            double x1 = line.X1, y1 = line.Y1, x2 = line.X2, y2 = line.Y2;
            var brush = line.Stroke;
            double strokeThickness = line.StrokeThickness;
            // Arrowheads scale with the stroke: thickness 2 gives an 8-unit head.
            double arrowSize = strokeThickness * 4;
            if (URL == null)
            {
                var row = viewModel.dataSet1.DataTableRectPlacement.FirstOrDefault(r => r.ID == (line.Tag).ToString());
                if (row != null)
                {
                    URL = row.URL;
                }
            }
            var (startCap, endCap) = viewModel.ParseArrowUrl(URL);
            // Endpoint arrow
            double angle = Math.Atan2(y2 - y1, x2 - x1);
            // The gap is half the head plus half the stroke. For thickness 2 the gap is 4 + 1 = 5,
            // so a line ending at x 100 is cut back to x 95, behind the tip at 98, and the thick
            // line end does not show past the arrow point.
            double gap = arrowSize / 2 + strokeThickness / 2;

            // Calculate new line start & end, so the cap meets the line's stroke
            double capLineX1 = x1 + gap * Math.Cos(angle);
            double capLineY1 = y1 + gap * Math.Sin(angle);
            double capLineX2 = x2 - gap * Math.Cos(angle);
            double capLineY2 = y2 - gap * Math.Sin(angle);

            // Every cap is computed from the x1..y2 values captured before either switch, so
            // shortening one end does not move the cap at the other end.
            switch (endCap)
            {
                case LineCap.OpenArrow:
                    canvas.Children.Add(CreateOpenArrow(x1, y1, x2, y2, arrowSize, brush, strokeThickness, opacity, line.Tag));
                    line.X2 = capLineX2;
                    line.Y2 = capLineY2;
                    break;
                case LineCap.ClosedArrow:
                    canvas.Children.Add(CreateClosedArrow(x1, y1, x2, y2, arrowSize, brush, strokeThickness, opacity, line.Tag));
                    line.X2 = capLineX2;
                    line.Y2 = capLineY2;
                    break;
                case LineCap.Round:
                    canvas.Children.Add(CreateRoundCap(x1, y1, x2, y2, strokeThickness, brush, opacity, line.Tag));
                    // A round cap anchors at the center, so the line is not shortened
                    break;
                // A square cap likewise leaves the line length unchanged.
                case LineCap.Square:
                    canvas.Children.Add(CreateSquareCap(x1, y1, x2, y2, strokeThickness, brush, opacity, line.Tag));
                    break;
            }
            // Start arrow
            switch (startCap)
            {
                // Start caps reuse the end-cap builders with the endpoints swapped, so the head
                // points back toward (x1, y1).
                case LineCap.OpenArrow:
                    canvas.Children.Add(CreateOpenArrow(x2, y2, x1, y1, arrowSize, brush, strokeThickness, opacity, line.Tag));
                    line.X1 = capLineX1;
                    line.Y1 = capLineY1;
                    break;
                case LineCap.ClosedArrow:
                    canvas.Children.Add(CreateClosedArrow(x2, y2, x1, y1, arrowSize, brush, strokeThickness, opacity, line.Tag));
                    line.X1 = capLineX1;
                    line.Y1 = capLineY1;
                    break;
                case LineCap.Round:
                    canvas.Children.Add(CreateRoundCap(x2, y2, x1, y1, strokeThickness, brush, opacity, line.Tag));
                    break;
                case LineCap.Square:
                    canvas.Children.Add(CreateSquareCap(x2, y2, x1, y1, strokeThickness, brush, opacity, line.Tag));
                    break;
            }
        }
        /// <summary>
        /// Opens the property window for an image stamp, using DataTableStampPlacement rows and the
        /// same single-editor rule as the other handlers. Only position, size and URL are edited
        /// here, and there is no default checkbox.
        /// </summary>
        private void HandleStampDoubleClick(object sender)
        {
            var img = sender as Image;
            if (img == null) return;
            if (_stampEditor != null)
            {
                if (_stampEditor.TargetId == img.Tag as string)
                {
                    _stampEditor.Activate();
                    return ;
                }
                else
                {
                    _stampEditor.Close();
                    _stampEditor = null;
                }
            }
            var editor = new StampPropertyWindow(viewModel) { Owner = this };
            _stampEditor = editor;
            string id = (img.Tag as string);
            var row = viewModel.dataSet1.DataTableStampPlacement
                          .FirstOrDefault(r => r.ID == id);
            if (row == null) return;
            // The row snapshot is logged as an EditStamp entry before the editor can change the
            // row.
            viewModel.undoIndex = viewModel.Add2logRow("EditStamp",
            viewModel.dataSet1.DataTableStampPlacement.TableName, row.ID, null, JsonConvert.SerializeObject(row.ItemArray), null);
            PresentationSource source = PresentationSource.FromVisual(this);
            double dpiScaleX = 1.0, dpiScaleY = 1.0;
            if (source != null)
            {
                dpiScaleX = source.CompositionTarget.TransformFromDevice.M11;
                dpiScaleY = source.CompositionTarget.TransformFromDevice.M22;
            }
            double pageWidthMm = viewModel.PageVM.SelectedPage.WidthPt * 25.4 / 72;
            double pageHeightMm = viewModel.PageVM.SelectedPage.HeightPt * 25.4 / 72;

            // Convert for UI (mm, not cm!)
            double _widthmm = row.Width * pageWidthMm;
            double _heightmm = row.Height * pageHeightMm;
            // Stamps use the same centre-based page fractions as rectangles, so this conversion
            // and the one in the handler mirror HandleRectDoubleClick.
            double _leftmm = (row.Left - row.Width / 2) * pageWidthMm;
            double _topmm = (row.Top - row.Height / 2) * pageHeightMm;
            Action<double, double, double, double> handler = null;
            Action<string> urlChangedHandler = null;
            handler = (left, top, width, height) =>
            {
                double newWidthRatio = width / pageWidthMm;
                double newHeightRatio = height / pageHeightMm;
                double newLeftRatio = (left + width / 2) / pageWidthMm;
                double newTopRatio = (top + height / 2) / pageHeightMm;
                row.Left = (float)newLeftRatio;
                row.Top = (float)newTopRatio;
                row.Width = newWidthRatio;
                row.Height = newHeightRatio;

                SelectSingle(RedrawStampForCurrentPage(row.ID));

            };
            urlChangedHandler = _url =>
            {
                // The URL is written through the column indexer rather than a typed property.
                row["URL"] = _url;
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };
            editor.URLChanged += urlChangedHandler;
            editor.ValueChanged += handler;
            editor.Closed += (s, e) =>
            {
                editor.ValueChanged -= handler;
                editor.URLChanged -= urlChangedHandler;
                _stampEditor = null;
            };
            editor.SetTarget(row.ID);
            // Here the initial values are set straight away, before Show, rather than in a Loaded
            // handler.
            editor.SetInitialValues((int)_leftmm, (int)_topmm, (int)_widthmm, (int)_heightmm, row["URL"].ToString());
            editor.WindowStartupLocation = WindowStartupLocation.Manual;

            // Screen-anchored positioning in WPF DIUs
            System.Drawing.Point mouse = System.Windows.Forms.Control.MousePosition;
            // Placement repeats the mouse-anchored, working-area-clamped calculation of
            // PropertyWindowOpeningPosition.
            double mouseX = mouse.X * dpiScaleX;
            double mouseY = mouse.Y * dpiScaleY;
            double left = mouseX - 200;
            double top = mouseY + 20;

            var screen = System.Windows.Forms.Screen.FromPoint(mouse);
            double screenRight = screen.WorkingArea.Right * dpiScaleX;
            double screenBottom = screen.WorkingArea.Bottom * dpiScaleY;
            double screenLeft = screen.WorkingArea.Left * dpiScaleX;

            double win_width = editor.Width;
            double win_height = editor.Height;

            if (left < screenLeft)
                left = screenLeft + 10;
            if ((left + win_width) > screenRight)
                left = screenRight - win_width - 10;
            if ((top + win_height) > screenBottom)
                top = screenBottom - win_height - 10;

            editor.Left = left;
            editor.Top = top;
            editor.Show();
        }
    }
}
