/*
 * Handles mouse input on the overlay canvas that sits over a rendered PDF page, and builds the
 * lines drawn on it. A left click either starts a pan, when no drawing mode is active, or places
 * an item for the current CanvasMode. Stamps and texts become rows in the dataset's placement
 * tables, and every add or edit is first logged through Add2logRow for undo. Positions are stored
 * as fractions of the displayed page image, so they do not depend on zoom. Lines are built from
 * Thumb handles kept in `points`, where line i always joins points[i] and points[i+1]; `lines`,
 * `points` and `zindex` are shared by all the methods below.
 */
using MenuItem = System.Windows.Controls.MenuItem;
using Path = System.IO.Path;

using System;
using System.Printing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Documents;

using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Net.Http;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Media.Media3D;
using QRCoder;
using System.Data;
using static System.Net.Mime.MediaTypeNames;
using System.IO;
using Line = System.Windows.Shapes.Line;
using Rectangle = System.Windows.Shapes.Rectangle;
using Ellipse = System.Windows.Shapes.Ellipse;
using System.Windows.Controls.Primitives;
using System.Data.SqlTypes;
using static System.Net.Mime.MediaTypeNames;

using ClosedXML.Excel;
using System.Security.Policy;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Windows.Documents;
using Microsoft.Web.WebView2.Wpf;
using Image = System.Windows.Controls.Image;
using Panel = System.Windows.Controls.Panel;
using static System.Runtime.CompilerServices.RuntimeHelpers;
using static PDFNET.MainWindow;

namespace PDFNET
{

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {

        private void canvas_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Uses the view model taken from DataContext as `vm` for page and placement data; some
            // later calls go through the `viewModel` member instead.
            if (this.DataContext is not mainViewModel vm) return;

            // A null or -1 index means no page is open, so clicks do nothing.
            if (vm.PageVM.SelectedPageIndex == null || vm.PageVM.SelectedPageIndex == -1) return;

            if (e.ChangedButton == MouseButton.Left)
            {
                // A left click drops any point kept from an earlier context-menu click.
                _contextClickPoint = null; // 지점 기억 초기화

                // Moves keyboard focus to the proxy element, away from whatever item held it
                // before.
                canvasFocusProxy.Focus();
                if (viewModel.CurrentMode == CanvasMode.None)
                {
                    // Pan 시작: 캔버스 좌표(마우스 위치)를 저장
                    dragStart = e.GetPosition(canvasOverlay);
                    // The press position and the scroll offsets at this moment are the baseline
                    // the pan is measured from.
                    startOffsetX = scrollViewer.HorizontalOffset;
                    startOffsetY = scrollViewer.VerticalOffset;
                }
                else
                {
                    Point mousePos = e.GetPosition(canvasOverlay);

                    //   canvasGrid (전체 있는 Grid 컨테이너)
                    //        │
                    //        └─ imagePage (실제 PDF 페이지 Image)
                    //        └─ canvasOverlay (그 위를 덮는 Canvas)

                    // 정렬 클릭 시 클릭한 지점이 canvasOverlay 좌표계에서 벗어나지 않도록 열린 페이지의 좌표를 구한다.
                    double imageX = (canvasGrid.Width - imagePage.ActualWidth) / 2;
                    // The page image is centred in canvasGrid, so its top-left corner sits at half
                    // the spare space. Example: a grid 1000 wide with an 800-wide image gives
                    // imageX = 100.
                    double imageY = (canvasGrid.Height - imagePage.ActualHeight) / 2;

                    double x = mousePos.X - imageX;
                    double y = mousePos.Y - imageY;

                    // Converts the click into a fraction of the page size. Example: mouse X 500,
                    // imageX 100 and an image 800 wide give x = 400 and relX = 0.5.
                    double relX = x / imagePage.ActualWidth;
                    double relY = y / imagePage.ActualHeight;
                    double relW = 0;
                    double relH = 0;

                    double W = 0;
                    double H = 0;
                    // With no floating stamp a 30×30 pixel size is assumed; relW and relH are
                    // written only to stamp rows.
                    if (floatingStamp != null)
                    {
                        W = floatingStamp.Width;
                        H = floatingStamp.Height;
                    }
                    else
                    {
                        W = 30;
                        H = 30;
                    }

                    relW = W / imagePage.ActualWidth;
                    relH = H / imagePage.ActualHeight;

                    // The page's rotation is negated and stored in each new row's Rotation column.
                    int rotate = -vm.PageVM.SelectedPage.Rotation;
                    switch (viewModel.CurrentMode)
                    {
                        case CanvasMode.Stamp:
                            if (floatingStamp != null)
                            {
                                // Each new item takes the next z-index so it draws above earlier
                                // ones, and the same value goes into its row.
                                zindex = zindex + 1;
                                String documentID = Guid.NewGuid().ToString();
                                // The element is drawn with its centre on the click point, while
                                // the row below stores the click point itself as Left/Top.
                                FrameworkElement? uiElement = setStampToCanvasOL(floatingStamp.Source, floatingStamp.Width, floatingStamp.Height
                                    , e.GetPosition(canvasOverlay).X - floatingStamp.Width / 2
                                    , e.GetPosition(canvasOverlay).Y - floatingStamp.Height / 2
                                    , documentID
                                    , rotate, zindex
                                    , floatingStamp.Opacity
                                    , false, 0
                                    , true, true
                                    , null
                                    );

                                SelectSingle(uiElement);
                                // The undo entry is logged before the row exists, and the returned
                                // value becomes the current undo index.
                                viewModel.undoIndex = viewModel.Add2logRow("AddStamp", "DataTableStampPlacement", documentID);
                                DataRow row = vm.dataSet1.DataTableStampPlacement.NewRow();
                                row["ID"] = documentID;
                                row["filename"] = vm.SelectedStampPath;
                                row["Page"] = vm.PageVM.CurrentPage.Value;
                                row["Top"] = relY;
                                row["Left"] = relX;
                                row["Rotation"] = rotate;
                                row["zindex"] = zindex;
                                row["Width"] = relW;
                                row["Height"] = relH;

                                vm.dataSet1.DataTableStampPlacement.Rows.Add(row);
                            }
                            // Unless repeat drawing is on, one placement ends Stamp mode; with it
                            // on, every further click places another stamp.
                            if (viewModel.isRepeatDraw == false)
                                viewModel.CurrentMode = CanvasMode.None;
                            break;
                        case CanvasMode.DrawText:
                            // 스탬프, 선 등의 객체가 클릭될 수 있으므로 이미 존재하는 객체는 지워준다.
                            ClearStampsAdorners();
                            // Clears handles and adorners of other objects that the click may have
                            // hit, so only the new texts are selected.
                            ClearLineThumbs();
                            RemoveLinkAdorner();

                            #region 플로팅스탬프가 있는 경우

                            // Iterates over a copy of the floating texts. Each text keeps its
                            // initial offset from the mouse, so a group keeps its layout when
                            // placed.
                            foreach (var element in floatingStampTexts.ToList())
                            {
                                // Example: a click at (300, 200) with an offset of (-20, 15)
                                // places that text at canvas point (280, 215).
                                double newMouseX = mousePos.X + initialOffsets[element].X;
                                double newMouseY = mousePos.Y + initialOffsets[element].Y;

                                double newX = newMouseX - imageX;
                                double newY = newMouseY - imageY;

                                relX = newX / imagePage.ActualWidth;
                                relY = newY / imagePage.ActualHeight;

                                String documentID = Guid.NewGuid().ToString();
                                String Text = (element as TextBlock).Text;
                                Double Size = vm.WordVM.SelectedFontSize;
                                string Font = "";
                                Font = vm.WordVM.SelectedPdfFont;
                                double LineSpacing = vm.WordVM.LineSpacing;

                                // Italic, Bold, Undeline등 속성
                                int Style = 0;
                                // Style is a bit set: bold adds 1, italic 2 and underline 4. Bold
                                // plus underline gives 5.
                                if (vm.WordVM.IsBold == true) Style += 1;
                                if (vm.WordVM.IsItalic == true) Style += 2;
                                if (vm.WordVM.IsUnderline == true) Style += 4;


                                TextBlock oTB = CloneTextBlock(element as TextBlock);
                                zindex = zindex + 1;


                                // newX + imageX equals newMouseX, so the element gets canvas
                                // coordinates while the row gets page fractions.
                                FrameworkElement? uiElement = setTextblockToCanvasOL(oTB,
                                          element.ActualWidth, element.ActualHeight, newX + imageX, newY + imageY
                                        , documentID, rotate, zindex
                                        , true, true
                                        , LinkProperties.GetLinkTarget(element));

                                AddToSelection(uiElement); // 초기화처리가 되므로 좌표전환 등은 이후에 처리

                                string baseName = viewModel.WordVM.FieldName;
                                string fieldName = baseName;

                                #region 여러 Text를 한꺼번에 PlaceHolder에 삽입하는 경우,

                                // When several texts are placed at once, each gets a unique field
                                // name "base_N", one past the largest N in use. With "name_1" and
                                // "name_3" present the next is "name_4". A name with a non-numeric
                                // suffix counts as 0.
                                if (floatingStampTexts.Count != 1)
                                {
                                    int maxSuffix = vm.dataSet1.DataTableTextPlacement.AsEnumerable().Select(r => r.Field<string>("FieldName")).Where(name => name != null && name.StartsWith(baseName + "_")).Select(name =>
                                    {
                                        // Strips "base_" and parses the rest. With baseName
                                        // "name", "name_12" gives 12. DefaultIfEmpty(0) makes the
                                        // first such field "name_1". A single text keeps the plain
                                        // base name.
                                        return int.TryParse(name.Substring(baseName.Length + 1), out int num) ? num : 0;
                                    }).DefaultIfEmpty(0).Max();

                                    fieldName = $"{baseName}_{maxSuffix + 1}";
                                }


                                #endregion

                                viewModel.undoIndex = viewModel.Add2logRow("AddText", "DataTableTextPlacement", documentID);


                                DataRow row = vm.dataSet1.DataTableTextPlacement.NewRow();
                                row["LineSpacing"] = LineSpacing;
                                row["Font"] = Font;
                                row["Size"] = Size;

                                // The foreground colour is stored as given, with its own alpha.
                                row["ColorARGB"] = vm.WordVM.ForegroundColorVM;

                                int ColorARGB = vm.WordVM.BackgroundColorVM;
                                // The alpha byte decides background transparency. Example:
                                // 0x80112233 becomes 0x00112233 when transparent and 0xFF112233
                                // otherwise; the second is a negative int.
                                if (vm.WordVM.IsBackgroundTransparent == true)
                                    ColorARGB = ColorARGB & 0x00FFFFFF;
                                else
                                    ColorARGB = ColorARGB & 0x00FFFFFF | 0xFF << 24;
                                row["BackColorARGB"] = ColorARGB;

                                row["Text"] = Text;
                                row["Top"] = relY;
                                row["Left"] = relX;
                                row["Style"] = Style;
                                row["Page"] = vm.PageVM.CurrentPage.Value;

                                string linkText = vm.WordVM.linkText;
                                row["URL"] = linkText;

                                row["ID"] = documentID;
                                // Text Width and Height are the element's rendered pixel size, not
                                // page fractions like the stamp rows.
                                row["Width"] = element.ActualWidth;
                                row["Height"] = element.ActualHeight;
                                row["Rotation"] = rotate;
                                row["zindex"] = zindex;

                                row["FieldName"] = fieldName;

                                vm.dataSet1.DataTableTextPlacement.Rows.Add(row);

                                // With a single text, the element RedrawStampForCurrentPage builds
                                // for this ID replaces the selection. With several texts, each one
                                // stays selected through AddToSelection.
                                if (floatingStampTexts.Count == 1)
                                {
                                    SelectSingle(RedrawStampForCurrentPage(documentID));
                                }
                            }

                            #endregion
                            if (viewModel.isRepeatDraw == false)
                                viewModel.CurrentMode = CanvasMode.None;
                            break;
                        case CanvasMode.DrawRectangle:
                            // Rectangle and ellipse modes only start a shape here; its size comes
                            // from later mouse input.
                            this.StartRectangle(e.GetPosition(canvasOverlay));
                            break;
                        case CanvasMode.DrawEllipse:
                            this.StartEllipse(e.GetPosition(canvasOverlay));
                            break;
                        case CanvasMode.Line:
                        case CanvasMode.PolyLine:
                            // Each click in Line or PolyLine mode adds one point; lines appear
                            // once there are two or more points.
                            this.DrawLine(e.GetPosition(canvasOverlay));
                            break;
                    }
                    // Set for every mode other than None, even when no stamp was placed.
                    vm.bEdited = true;
                }
            }
            else if (e.ChangedButton == MouseButton.Right)
            {
                // 우클릭 하면 플로팅스탬프를 해제한다.
                viewModel.CurrentMode = CanvasMode.None;
            }
        }




        /// <summary>
        /// Kept as a separate step so line drawing goes through AddPoint.
        /// </summary>
        private void DrawLine(Point startPoint)
        {
            AddPoint(startPoint);
        }


        private Thumb CreateThumb(double x, double y, string TagString)
        {
            // The handle is a 14-pixel square. Subtracting size / 2 (7) centres it on (x, y), so
            // its left edge plus half its width gives back x.
            int size = 14;
            Thumb thumb = new Thumb()
            {
                Tag = TagString,
                Width = size,
                Height = size,
                Background = Brushes.Blue,
                Opacity = 0.5
            };
            Canvas.SetLeft(thumb, x - size / 2);
            Canvas.SetTop(thumb, y - size / 2);

            // Handles use the highest z-index so they stay above every placed item and can always
            // be grabbed.
            Panel.SetZIndex(thumb, int.MaxValue);
            canvasOverlay.Children.Add(thumb);

            // isChildDragging marks that a handle, not the canvas, is being dragged while the drag
            // lasts.
            thumb.DragStarted += (s, e) => { isChildDragging = true; };
            thumb.DragCompleted += (s, e) => { isChildDragging = false; };

            return thumb;
        }




        private void AddPoint(Point pos)
        {
            Thumb thumb = CreateThumb(pos.X, pos.Y, "");
            // The new handle joins `points`; its position in that list decides which line segments
            // end at it.
            points.Add(thumb);

            // 선긋기는 2개의 Point만 이용
            switch (viewModel.CurrentMode)
            {
                case CanvasMode.Line:
                    // In Line mode the second point completes the line. AddLine is told to write
                    // the row, and the returned element is added to the selection.
                    if (points.Count == 2)
                    {
                        FrameworkElement uiElement = AddLine(points[0], points[1], true);
                        selectedElements.Add(uiElement);
                    }
                    break;
                case CanvasMode.PolyLine:
                    // In PolyLine mode each point after the first adds a segment from the previous
                    // point; these segments write no row.
                    if (points.Count >= 2)
                        AddLine(points[points.Count - 2], points[points.Count - 1]);
                    break;
            }
        }




        /// <summary>
        /// am thumb를 dragging하면 그것에 해당하는 선을 이동시키는 Method
        /// </summary>
        /// <param name="thumb"></param>
        /// <param name="line"></param>
        private void EnableThumbDrag(Thumb thumb, Line line)
        {
            // Before the line moves, its row values are saved as JSON in the undo log, so the edit
            // can be undone.
            thumb.DragStarted += (s, e) =>
            {
                var foundRecord = viewModel.dataSet1.DataTableRectPlacement.FirstOrDefault(r => r.ID == (string)line.Tag);
                if (foundRecord != null)
                {
                    string JsonString = JsonConvert.SerializeObject(foundRecord.ItemArray);

                    viewModel.undoIndex = viewModel.Add2logRow("EditLine", "DataTableRectPlacement", foundRecord.ID, null, JsonString);
                }
                // Arrows drawn at the old end points would be out of place, so they are removed
                // while dragging; the redraw at the end of the drag builds the line again from its
                // row.
                DeleteArrow(line);

                // 중앙에 놓인 thumb를 삭제.
                var centerThumb = lineThumbs.FirstOrDefault(t => t.Tag?.ToString() == "line_center_thumb");
                if (centerThumb != null) {
                    canvasOverlay.Children.Remove(centerThumb);
                }
            };
            thumb.DragDelta += (s, e) =>
            {
                // Moves the handle by the drag step, then recomputes every line end from the
                // handles.
                Canvas.SetLeft(thumb, Canvas.GetLeft(thumb) + e.HorizontalChange);
                Canvas.SetTop(thumb, Canvas.GetTop(thumb) + e.VerticalChange);
                UpdateLines();
            };
            thumb.DragCompleted += (s, e) =>
            {
                // Uses ActualWidth/ActualHeight of the grid to find the page origin, then turns
                // both end points into page fractions. Example: X1 = 500, imageX 100 and width 800
                // give relL = 0.5.
                double imageX = (canvasGrid.ActualWidth - imagePage.ActualWidth) / 2;
                double imageY = (canvasGrid.ActualHeight - imagePage.ActualHeight) / 2;

                double relL = (line.X1 - imageX) / imagePage.ActualWidth;
                double relT = (line.Y1 - imageY) / imagePage.ActualHeight;
                double relR = (line.X2 - imageX) / imagePage.ActualWidth;
                double relB = (line.Y2 - imageY) / imagePage.ActualHeight;

                // The row receives the new end points, and the line is redrawn from it and
                // focused.
                viewModel.UpdatePlacementTable(line.Tag.ToString(), relL, relT, relR, relB);
                RedrawStampForCurrentPage(line.Tag.ToString()).Focus();
                UpdateLinePropertyWindow(line);
            };

            thumb.MouseRightButtonUp += (s, e) =>
            {
                // Right-clicking a handle opens the line-cap menu for that end of the line.
                ContextMenu menu = CreateLineCapMenu((Thumb)s, line.Tag.ToString());
                menu.IsOpen = true;
                e.Handled = true;
            };



        }



        /// <summary>
        /// 선 끝 모양(LineCap)을 선택하는 ContextMenu를 만든다.
        /// </summary>
        /// <param name="Targetthumb"></param>
        /// <param name="databaseID"></param>
        /// <returns></returns>
        private ContextMenu CreateLineCapMenu(Thumb Targetthumb, string databaseID)
        {
            // The handle's current cap decides which menu item is checked.
            LineCap currentCap = ThumbLineCap.GetCap(Targetthumb);
            ContextMenu menu = new ContextMenu();
            string URL = "";
            DataSet1.DataTableRectPlacementRow? row = viewModel.dataSet1.DataTableRectPlacement.FirstOrDefault(r => r.ID == databaseID);
            if (row != null) {
                // The row's URL is read once, when the menu is built, and every item's click
                // passes this value to the URL generators.
                URL = row.URL;
            }

            // startArrow인지 endArrow인지 체크한다.
            string tag = Targetthumb.Tag.ToString();
            bool isStartThumb =  false;
            // Only the tag "StartArrow" targets the line's start; any other tag edits the end cap.
            if (tag == "StartArrow")
            {
               isStartThumb = true;
            }

            // Adds one checkable item for each LineCap value, labelled with its icon and name.
            foreach (LineCap cap in Enum.GetValues(typeof(LineCap)).Cast<LineCap>())
            {
                MenuItem item = new MenuItem
                {
                    Header = cap.ToIcon() + "  " + cap.ToLabel(),
                    Tag = cap,
                    IsCheckable = true
                };
                if (currentCap == cap) item.IsChecked = true;

                item.Click += (s, e) =>
                {
                    // A line with no row in the table has no cap to change.
                    if (row == null)
                    {
                        return;
                    }
                    // The row's values are saved for undo before the cap changes.
                    string JsonString = JsonConvert.SerializeObject(row.ItemArray);
                    viewModel.undoIndex = viewModel.Add2logRow("EditLine", "DataTableRectPlacement", row.ID, null, JsonString);

                    var newCap = (LineCap)((MenuItem)s).Tag;
                    if (isStartThumb)
                    {
                        // The cap is stored on the handle as well as encoded in the row's URL, so
                        // both the menu and the redraw see it.
                        ThumbLineCap.SetCap(Targetthumb, newCap);
                    row.URL = viewModel.GenerateStartArrowUrl(newCap, URL);
                    }
                    else
                    {
                        ThumbLineCap.SetCap(Targetthumb, newCap);
                    row.URL = viewModel.GenerateEndArrowUrl(newCap, URL);
                    }

                    // The line is rebuilt from its row so the new arrow shows, then that element
                    // alone is selected.
                    SelectSingle(RedrawStampForCurrentPage(databaseID));

                };

                menu.Items.Add(item);
            }

            return menu;
        }


        /// <summary>
        /// 마우스 이벤트로 점을 클릭해서 참조 Thumb를 만들어두고, 이걸 이용해서 라인을 추가하는 메소드
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        private FrameworkElement AddLine(Thumb start, Thumb end, bool isEndMode = false)
        {
            // The new GUID is the line's Tag and its row ID; arrows and labels sharing this Tag
            // are found through it.
            string documentID = Guid.NewGuid().ToString();

            Line line = new Line
            {
                Stroke = new SolidColorBrush(viewModel.LineColor),
                StrokeThickness = viewModel.LineThickness,
                Opacity = viewModel.LineOpacity,
                Tag = documentID
            };

            ResizeProperties.SetIsResizable(line, true);

            // Focusing a line leaves any drawing mode, so a click on it selects it instead of
            // starting another line.
            line.GotFocus += (s, e) =>
            {
                // 다른 to be drawing mode.line에서 또 그림을 그리는 것을 방지.
                viewModel.CurrentMode = CanvasMode.None;
                SelectSingle((FrameworkElement)s);
                e.Handled = true;
            };


            canvasOverlay.Children.Add(line);
            // `lines` must stay in step with `points`: line i is bound to points[i] and
            // points[i+1].
            lines.Add(line);

            // Positions the new line at its handles' centres straight away.
            UpdateLines();

            zindex = zindex + 1;
            Panel.SetZIndex(line, zindex);

            // Logged for every call, including PolyLine segments, which write no row.
            viewModel.undoIndex = viewModel.Add2logRow("AddLine", "DataTableRectPlacement", documentID);
             

            // Only the call that completes a Line-mode line writes a row; PolyLine calls and calls
            // without isEndMode do nothing here.
            void AddLineRow()
            {
                if (isEndMode == true)
                    switch (viewModel.CurrentMode)
                    {
                        case CanvasMode.Line:

                            int Rotate = -viewModel.PageVM.SelectedPage.Rotation;
                            double imageX = (canvasGrid.Width - imagePage.ActualWidth) / 2;
                            double imageY = (canvasGrid.Height - imagePage.ActualHeight) / 2;

                            // Each handle's centre is converted to a page fraction. With the
                            // handle at left 393 (centre 400), imageX 100 and an 800-wide image,
                            // scaledLeft = 0.375.
                            double scaledLeft = (Canvas.GetLeft(start) - imageX + start.Width / 2) / imagePage.ActualWidth;
                            double scaledTop = (Canvas.GetTop(start) - imageY + start.Height / 2) / imagePage.ActualHeight;
                            double scaledRight = (Canvas.GetLeft(end) - imageX + end.Width / 2) / imagePage.ActualWidth;
                            double scaledBottom = (Canvas.GetTop(end) - imageY + end.Height / 2) / imagePage.ActualHeight;

                            DataRow? row = viewModel.dataSet1.DataTableRectPlacement.NewRow();
                            row["ShapeType"] = "Line";
                            // In line rows Size holds the opacity and Style holds the thickness.
                            row["Size"] = viewModel.LineOpacity;

                            // 컬러는 text color로 처리한다.
                            Color lineColor = viewModel.LineColor;
                            // Packs the colour as ARGB. Example: A=FF, R=12, G=34, B=56 gives
                            // 0xFF123456, a negative int.
                            int colorARGB = (lineColor.A << 24) | (lineColor.R << 16) | (lineColor.G << 8) | lineColor.B;
                            row["ColorARGB"] = colorARGB;

                            row["Top"] = scaledTop;
                            row["Left"] = scaledLeft;


                            row["Style"] = viewModel.LineThickness;
                            row["Page"] = viewModel.PageVM.CurrentPage.Value;

                            string lineURL = viewModel.LineURL;
                            if (string.IsNullOrEmpty(lineURL))
                            {
                                // With no preset line URL, the URL is generated with no cap at
                                // either end.
                                lineURL = viewModel.GenerateArrowUrl(LineCap.None, LineCap.None);
                            }
                            row["URL"] = lineURL;

                            row["ID"] = documentID;

                            // Width and Height hold the end point's fractions, not a size.
                            row["Width"] = scaledRight;
                            row["Height"] = scaledBottom;


                            row["Rotation"] = Rotate;
                            row["zindex"] = zindex;

                            viewModel.dataSet1.DataTableRectPlacement.Rows.Add(row);

                            // The handles and the temporary line are removed, and `line` becomes
                            // the element rebuilt from the row, which this method returns.
                            RemovePreviewAndPoints();
                            line = (Line)RedrawStampForCurrentPage(documentID);

                            // 한번만 그리기.
                            viewModel.CurrentMode = CanvasMode.None;

                            // Without repeat drawing the new line is selected; with it,
                            // btnLine_Click is called as though the line button had been pressed.
                            if (viewModel.isRepeatDraw == false)
                                SelectSingle(line);
                            else
                            {
                                btnLine_Click(btnLine, new RoutedEventArgs());
                            }

                            break;
                        case CanvasMode.PolyLine:
                            break;
                    }
            }

            AddLineRow();

            return line;
        }



        /// <summary>
        /// Needs at least one more handle than lines; each line's ends follow the centres of its
        /// two handles.
        /// </summary>
        private void UpdateLines()
        {
            for (int i = 0; i < lines.Count; i++)
            {
                Thumb t1 = points[i];
                Thumb t2 = points[i + 1];
                lines[i].X1 = Canvas.GetLeft(t1) + t1.Width / 2;
                lines[i].Y1 = Canvas.GetTop(t1) + t1.Height / 2;
                lines[i].X2 = Canvas.GetLeft(t2) + t2.Width / 2;
                lines[i].Y2 = Canvas.GetTop(t2) + t2.Height / 2;
            }
        }



        private void RemovePreviewAndPoints()
        {

            // 미리보기 선 제거.
            if (previewLine != null) {
                // Drops the temporary preview line if one is shown.
                canvasOverlay.Children.Remove(previewLine);
                previewLine = null;
            }

            // For each line, removes its arrows and labels (non-Line elements with the same Tag),
            // takes it out of `lines` and redraws it from the table by ID. A null Tag is passed on
            // as an empty ID.
            foreach (var line in lines.ToList())
            {
                // line별로 화살표, 라벨 제거.
                foreach (FrameworkElement element in canvasOverlay.Children.OfType<FrameworkElement>().Where((element) => element is not Line && (string)element.Tag == (string)line.Tag).ToList())
                {
                    canvasOverlay.Children.Remove(element);
                }

                string value = line.Tag?.ToString() ?? "";
                lines.Remove(line);
                RedrawStampForCurrentPage(value);
            }



            // line 전용 점 제거.
            foreach (var thumb in points)
                canvasOverlay.Children.Remove(thumb);
            // Clears the handles last, so `points` and `lines` are both empty for the next
            // drawing.
            points.Clear();
        }

        /// <summary>
        /// Removes the preview line and the arrows of each element given; the lines and the
        /// `points` and `lines` lists are left alone.
        /// </summary>
        private void RemovePreviewAndPoints(List<FrameworkElement> fes)
        {
            // 미리보기 선 제거.
            if (previewLine != null)
            {
                canvasOverlay.Children.Remove(previewLine);
                previewLine = null;
            }
            foreach (FrameworkElement fe in fes)
            {
                // Elements that are not lines become null here, and DeleteArrow ignores them.
                Line l = fe as Line;
                DeleteArrow(l);
            }
         }



        /// <summary>
        /// 선과 같은 Tag를 가진 화살표 등 부속 요소를 캔버스에서 제거한다. 선 자체는 남긴다.
        /// </summary>
        /// <param name="line"></param>
        private void DeleteArrow(Line line)
        {
            // A null line is ignored.
            if (line is not null) {

                var toRemove = canvasOverlay.Children.OfType<FrameworkElement>().ToList().Where((element) => (string)element.Tag == (string)line.Tag);

                // Removal happens over a copy, since changing Children while iterating it would
                // throw.
                foreach (FrameworkElement fe in toRemove.ToList()) {
                    if ((fe is Line) == false)
                        canvasOverlay.Children.Remove(fe);
                }
            }
        }




        private void StartEllipse(Point startPoint)
        {
            // Stores the click point in EllipseStartPoint, next to the 1×1 ellipse placed there.
            EllipseStartPoint = startPoint;
            int size = viewModel.LineThickness;

            SolidColorBrush ellipseFillColor = new SolidColorBrush(viewModel.EllipseColor);
            double ellipseOpacity = viewModel.EllipseOpacity;


            tempEllipse = new Ellipse() {
                Height = 1,
                Width = 1,
                Stroke = Brushes.Black,
                StrokeThickness = size,
                Fill = ellipseFillColor,
                Focusable = true,
                Opacity = ellipseOpacity
            };

            // A dashed outline: 4 units drawn, then 4 units of gap.
            tempEllipse.StrokeDashArray = new DoubleCollection { 4, 4 }; // dash 길이공백길이
            tempEllipse.StrokeDashOffset = 0;
            // At zero opacity the fill becomes transparent and the element's opacity is reset to
            // 1, so the dashed outline stays visible.
            if (ellipseOpacity == 0)
            {
                tempEllipse.Fill = Brushes.Transparent;
                tempEllipse.Opacity = 1;
            }
            // A fresh GUID tags the ellipse; no row is written for it here.
            tempEllipse.Tag = Guid.NewGuid().ToString();

            MoveProperties.SetIsMovable(tempEllipse, true);
            ResizeProperties.SetIsResizable(tempEllipse, true);

            tempEllipse.GotFocus += (s, e) =>
            {
                SelectSingle((FrameworkElement)s);
                e.Handled = true;
            };
            // Right-click, focus and lost focus handlers give the new ellipse the same menu and
            // selection behaviour as other placed items.
            tempEllipse.MouseRightButtonUp += Element_MouseRightButtonUp;
            tempEllipse.LostFocus += (s, e) =>
            {
                ClearStampsAdorners();
            };

            // 초기 위치는 클릭한 위치
            Canvas.SetLeft(tempEllipse, startPoint.X);
            Canvas.SetTop(tempEllipse, startPoint.Y);

            // A z-index of 1000000 puts the ellipse being drawn above ordinary items.
            Panel.SetZIndex(tempEllipse, 1000000);
            canvasOverlay.Children.Add(tempEllipse);

            // 회전변환과 이동변환.
            TransformGroup transformGroup = new TransformGroup();
            // The rotation centre is taken from the 1×1 size at creation, so it is (0.5, 0.5).
            RotateTransform rotateTransform = new RotateTransform(0);
            rotateTransform.CenterX = tempEllipse.Width / 2;
            rotateTransform.CenterY = tempEllipse.Height / 2;

            transformGroup.Children.Add(rotateTransform);
            TranslateTransform translateTransform = new TranslateTransform();
            transformGroup.Children.Add(translateTransform);
            // The rotation comes before the translation inside the group; the translate step is
            // added empty.
            tempEllipse.RenderTransform = transformGroup;

            EnableDrag(tempEllipse);
        }

    }

}
