/*
 * Handles selecting, dragging and editing shapes on the page overlay, and keeps those shapes in
 * step with the placement rows in the data set. EnableDrag attaches mouse handlers to each
 * element: a double-click opens the editor for that element's type, a click selects it, and a drag
 * moves every selected element. When a drag ends, each element's new position is turned into a
 * fraction of the page size and written back through the view model. The selection helpers manage
 * the adorners, the line thumbs and the link viewer. Open property windows are refreshed when the
 * element they are editing moves or is resized. The shared fields selectedElements, isMouseDown,
 * isChildDragging and clickedElement link the mouse-down, mouse-move and mouse-up handlers.
 */
using BarcodeStandard;
using Microsoft.Win32;
using Newtonsoft.Json;
using PdfiumViewer;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using static PDFNET.DataSet1;
using QRCoder;
using UglyToad.PdfPig.Fonts;
using static QRCoder.PayloadGenerator;

namespace PDFNET
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Opens the text editor dialog for a text element. The element's Tag holds the ID of its
        /// DataTableTextPlacement row. Changes in the dialog are applied to the row and redrawn
        /// while the dialog is still open. On OK, the final font, colour, style and size are
        /// written to both the TextBlock and the row.
        /// </summary>
        private void HandleTextBlockDoubleClick(FrameworkElement element)
        {
            // Only TextBlocks are handled; any other element type returns without doing anything.
            if (!(element is TextBlock tb)) return;

            string guid = tb.Tag.ToString();
            DataSet1.DataTableTextPlacementRow row = viewModel.dataSet1.DataTableTextPlacement
                .FirstOrDefault(r => r.ID == guid);

            // No editor opens if no row matches the Tag.
            if (row == null) return;

            // 문자열 패턴 파싱
            string rawPattern = row["FieldName"].ToString();

            // 패턴 정보 파싱
            viewModel.WordVM.IssueCount = 1;
            // The word view model is loaded from the row's pattern before the dialog is built, so
            // the dialog opens with this element's field name and an issue count of 1.
            viewModel.WordVM.FieldName = rawPattern;

            // The reserved field names found in the pattern are passed to the dialog as its list
            // of choices.
            List<string> dictNames = ReservedFieldNames(rawPattern);

            // Auto-numbering is switched off because this edits one existing element rather than
            // issuing new ones.
            viewModel.WordVM.IsAutoNumberTemplateEnabled = false;
            viewModel.WordVM.IsAutoNumberChecked = false;

            // ===== undo 기록 =====
            var jsonItemArray = JsonConvert.SerializeObject(row.ItemArray);

            // The row's values are serialized before any dialog change touches the row, so the
            // undo entry keeps the state from before the edit.
            viewModel.undoIndex = viewModel.Add2logRow(
            "EditText",
                "DataTableTextPlacement",
                row.ID,
                null,
                jsonItemArray,
                null
            );

            wordWindow ev = new wordWindow(viewModel, dictNames, row, "");

            // Clears any wait cursor set by the caller before the modal dialog appears.
            Mouse.OverrideCursor = null;

            // 이전 배치 값 세팅
            double pageWidthMm = (viewModel.PageVM.SelectedPage.WidthPt * 25.4) / 72.0;
            double pageHeightMm = (viewModel.PageVM.SelectedPage.HeightPt * 25.4) / 72.0;

            double prevWidthRatio = row.Width / imagePage.ActualWidth;
            double prevHeightRatio = row.Height / imagePage.ActualHeight;

            double prevWidthMm = prevWidthRatio * pageWidthMm / 2.0;
            double prevHeightMm = prevHeightRatio * pageHeightMm / 2.0;

            // Row Left and Top are stored as fractions of the page size, so multiplying by the
            // page size gives millimetres. For example, Left 0.5 on a 209.9 mm page gives about
            // 105 mm.
            double prevLeftMm = row.Left * pageWidthMm;
            double prevTopMm = row.Top * pageHeightMm;

            // Only the position is passed to the dialog as its starting values.
            ev.SetInitialValues(prevLeftMm,
                                prevTopMm);

            WordsControlViewModel vm = ev.DataContext as WordsControlViewModel;

            // Live preview of line spacing: the row is updated and redrawn, and the redrawn
            // element becomes the single selection.
            Action<double> lineHandler = (lineSpacing) =>
            {
                row.LineSpacing = lineSpacing;
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };

            vm.LineSpacingChanged += lineHandler;

            // Converts the dialog's millimetre position back to page fractions, the reverse of the
            // lines above. For example, 105 mm on a 209.9 mm page gives Left 0.5.
            Action<double, double> valueHandler = (left, top) =>
            {
                double leftRatio = left / pageWidthMm;
                double topRatio = top / pageHeightMm;

                row.Left = (float)leftRatio;
                row.Top = (float)topRatio;

                RedrawStampForCurrentPage(row.ID);
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };

            ev.ValueChanged += valueHandler;

            // 선택 후 수정 이벤트 핸들러
            Action<string> textHandler = (newText) =>
            {
                row.Text = newText;
                tb.Text = newText;
                RedrawStampForCurrentPage(row.ID);
                SelectSingle(RedrawStampForCurrentPage(row.ID));
            };
            vm.TextContentChanged += textHandler;

            // 다이얼로그 창 팝업
            bool result = ev.ShowDialog() == true;
            // Only an OK result applies the final formatting; the handlers are detached below
            // whatever the result.
            if (result)
            {
                // 수정된 값 적용
                double fontSize = viewModel.WordVM.FontSize * 96.0 / 72.0;
                SolidColorBrush fColor = viewModel.WordVM.ForegroundBrush;
                SolidColorBrush bColor = viewModel.WordVM.BackgroundBrush;
                double fOpacity = 1;

                // If both the text colour and the background are fully transparent, the element
                // gets a red background at 20% opacity so it can still be seen and clicked on the
                // canvas.
                if (fColor.Color.A == 0 && bColor.Color.A == 0)
                {
                    bColor = Brushes.Red;
                    fOpacity = 0.2;
                }

                string displayText = viewModel.WordVM.TextContent;

                tb.Text = displayText;
                tb.FontFamily = viewModel.WordVM.FontFamily;
                tb.FontSize = fontSize;
                tb.Foreground = fColor;
                tb.FontWeight = viewModel.WordVM.FontWeight;
                tb.FontStyle = viewModel.WordVM.FontStyle;
                tb.TextDecorations = viewModel.WordVM.TextBoxTextDecorations;
                tb.Background = bColor;
                // BlockLineHeight makes every line exactly font size times spacing. For example,
                // 16 px at spacing 1.5 gives 24 px lines.
                tb.LineHeight = fontSize * viewModel.WordVM.LineSpacing;
                tb.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                tb.Opacity = fOpacity;

                // The row is looked up again by the TextBlock's Tag. The dialog-result values are
                // written to this second reference.
                var row2 = viewModel.dataSet1.DataTableTextPlacement
                            .AsEnumerable()
                            .FirstOrDefault(r => r.Field<string>("ID") == tb.Tag.ToString());

                if (row2 != null)
                {
                    row2["FieldName"] = viewModel.WordVM.FieldName;

                    string Text = viewModel.WordVM.TextContent;
                    var size = viewModel.WordVM.SelectedFontSize;
                    string spdfFont = viewModel.WordVM.SelectedPdfFont;
                    // Style is a bit mask: bold adds 1, italic adds 2 and underline adds 4. For
                    // example, bold plus underline stores 5.
                    int iStyle = 0;

                    if (viewModel.WordVM.IsBold) iStyle += 1;
                    if (viewModel.WordVM.IsItalic) iStyle += 2;
                    if (viewModel.WordVM.IsUnderline) iStyle += 4;

                    row2.LineSpacing = viewModel.WordVM.LineSpacing;
                    row2["Font"] = viewModel.WordVM.FontFamily;
                    row2["Size"] = viewModel.WordVM.FontSize;
                    row2["ColorARGB"] = viewModel.WordVM.ForegroundColorVM;
                    int bgARGB = viewModel.WordVM.BackgroundColorVM;
                    // A transparent background keeps the RGB and clears the alpha byte. Otherwise
                    // the alpha is forced to 255, so the stored background is either fully clear
                    // or fully opaque.
                    if (viewModel.WordVM.IsBackgroundTransparent)
                        bgARGB &= 0x00FFFFFF;
                    else
                        bgARGB = (bgARGB & 0x00FFFFFF) | (255 << 24);
                    row2["BackColorARGB"] = bgARGB;
                    row2["Text"] = Text;
                    row2["Style"] = iStyle;
                    row2["URL"] = viewModel.WordVM.linkText;

                    // Width and Height are stored from the TextBlock's current rendered size in
                    // device-independent pixels.
                    var dpi = VisualTreeHelper.GetDpi(tb);
                    double width = tb.ActualWidth;
                    double height = tb.ActualHeight;
                    row2["Width"] = width;
                    row2["Height"] = height;

                    row2["FieldName"] = viewModel.WordVM.FieldName;

                    // Marks the document as changed.
                    viewModel.bEdited = true;

                    RedrawStampForCurrentPage(tb.Tag.ToString());
                    SelectSingle(RedrawStampForCurrentPage(tb.Tag.ToString()));
                }
            }

            // The handlers are removed before closing so later events from this dialog's view
            // model no longer change the row or redraw the page.
            ev.ValueChanged -= valueHandler;
            vm.LineSpacingChanged -= lineHandler;
            vm.TextContentChanged -= textHandler;
            ev.Close();
        }

        /// <summary>
        /// Attaches click, drag, drop and touch handlers to one canvas element. The start point
        /// lives in this closure, so each element tracks its own drag origin. The flags that say
        /// whether a press or drag is in progress are fields shared by all elements.
        /// </summary>
        private void EnableDrag(UIElement element)
        {
            Point start = new Point();

            element.MouseLeftButtonDown += (s, e) =>
            {
                // Focus moves to the canvas proxy on every press, so keyboard input after a click
                // goes there rather than to the clicked element.
                canvasFocusProxy.Focus();
                Keyboard.Focus(canvasFocusProxy); // 또는 canvasOverlay
                var fe = s as FrameworkElement;

                // 텍스트 필드 더블클릭 시 바로 편집 다이얼로그 실행
                if (e.ClickCount == 2 && fe is TextBlock)
                {
                    HandleTextBlockDoubleClick(fe);
                    e.Handled = true;
                    return;
                }

                if (e.ClickCount == 2 && (fe is Rectangle || fe is Ellipse))
                {
                    HandleRectDoubleClick(fe);
                    e.Handled = true;
                    return;
                }

                if (e.ClickCount == 2 && fe is Image)   // stamp
                {
                    HandleStampDoubleClick(fe);
                    e.Handled = true;
                    return;
                }

                if (e.ClickCount == 2 && fe is Line)
                {
                    HandleLineDoubleClick(fe);
                    e.Handled = true;
                    return;
                }

                if (e.ClickCount == 2 && (fe is Ellipse))
                {
                    e.Handled = true;
                    return;
                }

                // A single press only records the pressed element and the start point in overlay
                // coordinates. Selection is decided on release, depending on whether a drag
                // happened.
                clickedElement = fe;
                isMouseDown = true;
                start = e.GetPosition(canvasOverlay);
                // Capturing the mouse keeps move and up events coming to this element even when
                // the pointer leaves it during a drag.
                element.CaptureMouse();

                e.Handled = true;
            };

            element.MouseMove += (s, e) =>
            {
                if (!isMouseDown) return;
                Point cur = e.GetPosition(canvasOverlay);
                double dx = cur.X - start.X;
                double dy = cur.Y - start.Y;

                // 최초 이동 시점에 undo index 저장
                if (!isChildDragging && (Math.Abs(dx) > 3 || Math.Abs(dy) > 3))
                {
                    isChildDragging = true;

                    // 선택된 모든 요소에 대해 DB 저장
                    foreach (var el in selectedElements)
                    {
                        DataRow row = null;
                        string id = el.Tag.ToString();
                        string operate = "";
                        string tableName = "";

                        if (el is Image)
                        {
                            row = viewModel.dataSet1.DataTableStampPlacement.FirstOrDefault(r => r.ID == id);
                            tableName = "DataTableStampPlacement";
                            operate = "EditStamp";
                        }
                        else if (el is Rectangle || el is Line || el is Ellipse)
                        {
                            row = viewModel.dataSet1.DataTableRectPlacement.FirstOrDefault(r => r.ID == id);
                            tableName = "DataTableRectPlacement";
                            operate = "EditRect";
                        }
                        else if (el is TextBlock)
                        {
                            row = viewModel.dataSet1.DataTableTextPlacement.FirstOrDefault(r => r.ID == id);
                            tableName = "DataTableTextPlacement";
                            operate = "EditText";
                        }
                        if (!string.IsNullOrEmpty(id) && row != null)
                        {
                            string jsonItemArray = JsonConvert.SerializeObject(row.ItemArray);

                            viewModel.undoIndex = viewModel.Add2logRow(
                            operate,
                                tableName,
                                id,
                                null,
                                jsonItemArray,
                                null
                            );
                        }
                    }

                    // 요소별로 TransformGroup 있는지 확인 + TranslateTransform만 보장
                    foreach (var el in selectedElements)
                    {
                        TransformGroup tg = el.RenderTransform as TransformGroup;
                        if (tg == null)
                        {
                            tg = new TransformGroup();
                            el.RenderTransform = tg;
                        }

                        // TranslateTransform 없으면 추가
                        if (!tg.Children.OfType<TranslateTransform>().Any())
                        {
                            tg.Children.Add(new TranslateTransform());
                        }
                    }
                }

                if (isChildDragging)
                {
                    // 드래그 중 모든 요소에 translation 적용
                    ClearLineThumbs();
                    RemovePreviewAndPoints(selectedElements);

                    foreach (var el in selectedElements)
                    {
                        var translateGroup = el.RenderTransform as TransformGroup;
                        if (translateGroup != null)
                        {
                            var translate = translateGroup.Children.OfType<TranslateTransform>().FirstOrDefault();
                            if (translate != null)
                            {
                                // The offset since the last move event is added to each element's
                                // translation. Resetting start to the current point below keeps
                                // every step incremental.
                                translate.X += dx;
                                translate.Y += dy;
                            }
                        }
                    }

                    start = cur;

                    // adorner 갱신
                    var layer = AdornerLayer.GetAdornerLayer(element);
                    // The adorner layer is refreshed so selection adorners follow the moved
                    // elements.
                    layer?.Update();
                }
            };

            element.MouseLeftButtonUp += (s, e) =>
            {
                // A release with no recorded press, for example one that began elsewhere, is
                // ignored.
                if (clickedElement == null) return;
                element.ReleaseMouseCapture();

                // 클릭만 한 경우 → 선택 처리
                if (!isChildDragging)
                {
                    // Only Ctrl on its own toggles membership in the selection. Any other modifier
                    // combination, or none, selects just this element.
                    if (Keyboard.Modifiers == ModifierKeys.Control)
                        ToggleSelection(clickedElement);
                    else
                        SelectSingle(clickedElement);
                }

                // 드래그 종료 → translation 값 MainViewModel에 반영
                if (isChildDragging)
                {
                    // Each moved element's final position is converted from on-screen placement to
                    // page fractions and written to its row. The loop runs over a copy of the
                    // selection.
                    foreach (var child in selectedElements.ToList())
                    {
                        string id = child.Tag.ToString();

                        // 변경 전에 element.RenderTransform 으로 translate 값 가져오기
                        GeneralTransform transform = null;
                        // TransformToAncestor throws if the element is not under canvasOverlay;
                        // such elements are skipped and keep their translation.
                        try
                        {
                            transform = child.TransformToAncestor(canvasOverlay);
                        }
                        catch
                        {
                            // transform 계산 실패 시 스킵
                            continue;
                        }

                        Point topLeft = transform.Transform(new Point(0, 0));

                        // element 자체 크기 절반
                        double halfWidth = child.ActualWidth / 2.0;
                        double halfHeight = child.ActualHeight / 2.0;

                        //ViewModel에 저장된 Left/Top은 중심 좌표 기준이므로 보정
                        double centerX = topLeft.X + halfWidth;
                        double centerY = topLeft.Y + halfHeight;

                        // 2. 캔버스 그리드 중앙
                        double canvasCenterX = (canvasGrid.Width - imagePage.ActualWidth) / 2.0;
                        double canvasCenterY = (canvasGrid.Height - imagePage.ActualHeight) / 2.0;

                        Point childCenterInCanvasOverlay = child
                            .TransformToAncestor(canvasOverlay)
                            .Transform(new Point(child.ActualWidth / 2.0, child.ActualHeight / 2.0));

                        // The element's centre is mapped into the page image's own coordinates and
                        // then divided by the page size. For example, a centre at x 300 on a 600
                        // px page gives 0.5.
                        Point centerInPage = imagePage.TransformToAncestor(canvasGrid)
                                  .Inverse.Transform(childCenterInCanvasOverlay);

                        double childCenterRatioX = centerInPage.X / imagePage.ActualWidth;
                        double childCenterRatioY = centerInPage.Y / imagePage.ActualHeight;

                        Trace.WriteLine($"X:{childCenterRatioX} , Y:{childCenterRatioY}");

                        // Line 전용 처리
                        if (child is Line line)
                        {
                            // 리니어 배열 트랜스폼 먼저 반영
                            var lineTransformGroup = line.RenderTransform as TransformGroup;
                            if (lineTransformGroup != null)
                            {
                                var transformTranslate = lineTransformGroup.Children.OfType<TranslateTransform>().FirstOrDefault();
                                if (transformTranslate != null)
                                {
                                    // 트랜스폼 값 반영
                                    line.X1 += transformTranslate.X;
                                    line.Y1 += transformTranslate.Y;
                                    line.X2 += transformTranslate.X;
                                    line.Y2 += transformTranslate.Y;

                                    // 렌더 트랜스폼 초기화 → 이후 Measure 시 다시 이동 안하게
                                    transformTranslate.X = 0;
                                    transformTranslate.Y = 0;
                                }

                                // The start point becomes the row's position ratio. For example,
                                // X1 = 500 with offset 200 on a 600 px page gives (500 − 200) /
                                // 600 = 0.5.
                                childCenterRatioX = (line.X1 - canvasCenterX) / imagePage.ActualWidth;
                                childCenterRatioY = (line.Y1 - canvasCenterY) / imagePage.ActualHeight;

                                double endXRatio = (line.X2 - canvasCenterX) / imagePage.ActualWidth;
                                double endYRatio = (line.Y2 - canvasCenterY) / imagePage.ActualHeight;

                                // X1, Y1을 페이지 기준 비율로 변환
                                viewModel.UpdatePlacementTable(id, childCenterRatioX, childCenterRatioY, endXRatio, endYRatio);

                                // Redraws the line's arrowheads at the new endpoint positions.
                                DrawArrowLine(canvasOverlay, line);
                            }
                        }
                        else
                        {
                            // 일반 요소 (Rect, Ellipse, Text, Image) 그대로
                            viewModel.UpdatePlacementTable(id, childCenterRatioX, childCenterRatioY);
                        }

                        // Each refresh method checks the element type and which element its editor
                        // is targeting, so calling all three is harmless for other elements.
                        UpdatePropertyWindow(child);
                        UpdateStampPropertyWindow(child);
                        UpdateLinePropertyWindow(child);
                    }
                }

                // The drag and press flags are reset after every release, whether it was a click
                // or a drag.
                isChildDragging = false;
                isMouseDown = false;
            };
            element.TouchDown += (s, e) =>
            {
                // Touch input goes straight to HandleElementSelect and does not support dragging.
                HandleElementSelect(s as FrameworkElement);  // s는 FrameworkElement로 앎
                e.Handled = true;
            };
        }

        /// <summary>
        /// Refreshes the open rectangle property window after its rectangle has moved or been
        /// resized. Nothing happens unless the window exists and targets this element's ID.
        /// </summary>
        private void UpdatePropertyWindow(object obj)
        {
            // 방금 이동한 객체가 Rectangle이면
            if (!(obj is Rectangle r)) return;
            if (_rectEditor == null) return;

            var id = r.Tag as string;
            // 지금 창에서 편집 중인 객체가 같다면, 값 갱신
            if (_rectEditor.TargetId != id) return;

            // DataSet에서 행 얻기
            var target = viewModel.dataSet1.DataTableRectPlacement.FirstOrDefault(p => p.ID == id);
            if (target == null) return;

            // 이동된 사각형 위치와 크기 계산
            double pageWidthMm = (viewModel.PageVM.SelectedPage.WidthPt * 25.4) / 72.0;
            double pageHeightMm = (viewModel.PageVM.SelectedPage.HeightPt * 25.4) / 72.0;

            // Row Left and Top are the centre as page fractions, so half the width or height is
            // subtracted to get the top-left corner. For example, Left 0.5 and Width 0.2 on a 210
            // mm page give left (0.5 − 0.1) × 210 = 84 mm and width 42 mm.
            double wMm = target.Width * pageWidthMm;
            double hMm = target.Height * pageHeightMm;
            double leftMm = (target.Left - target.Width / 2.0) * pageWidthMm;
            double topMm = (target.Top - target.Height / 2.0) * pageHeightMm;

            // ** RectanglePropertyWindow에 보내기
            _rectEditor.UpdateValues(leftMm, topMm, wMm, hMm);
        }

        /// <summary>
        /// Does the same as the rectangle refresh for stamp images and the stamp property window,
        /// with the same centre-to-top-left conversion.
        /// </summary>
        private void UpdateStampPropertyWindow(object obj)
        {
            // 방금 이동한 객체가 Image이면
            if (!(obj is System.Windows.Controls.Image img)) return;
            if (_stampEditor == null) return;

            var id = img.Tag as string;
            // 지금 창에서 편집 중인 객체가 같다면, 값 갱신
            if (_stampEditor.TargetId != id) return;

            // DataSet에서 행 얻기
            var target = viewModel.dataSet1.DataTableStampPlacement.FirstOrDefault(p => p.ID == id);
            if (target == null) return;

            // 이동된 도장 위치와 크기 계산
            double pageWidthMm = (viewModel.PageVM.SelectedPage.WidthPt * 25.4) / 72.0;
            double pageHeightMm = (viewModel.PageVM.SelectedPage.HeightPt * 25.4) / 72.0;

            double wMm = target.Width * pageWidthMm;
            double hMm = target.Height * pageHeightMm;
            double leftMm = (target.Left - target.Width / 2.0) * pageWidthMm;
            double topMm = (target.Top - target.Height / 2.0) * pageHeightMm;

            //** StampPropertyWindow에 보내기
            _stampEditor.UpdateValues(leftMm, topMm, wMm, hMm);
        }

        /// <summary>
        /// Refreshes the line property window. Unlike rectangles and stamps, the row's Left and Top
        /// are converted straight to millimetres, with no half-size offset.
        /// </summary>
        private void UpdateLinePropertyWindow(object obj)
        {
            // 방금 이동한 객체가 line이면
            if (!(obj is Line line)) return;
            if (_lineEditor == null) return;

            var id = line.Tag as string;
            // 지금 창에서 편집 중인 객체가 같다면, 값 갱신
            if (_lineEditor.TargetId != id) return;

            // DataSet에서 행 얻기
            var target = viewModel.dataSet1.DataTableRectPlacement.FirstOrDefault(p => p.ID == id);
            if (target == null) return;

            // 이동된 선 위치와 크기 계산
            double pageWidthMm = (viewModel.PageVM.SelectedPage.WidthPt * 25.4) / 72.0;
            double pageHeightMm = (viewModel.PageVM.SelectedPage.HeightPt * 25.4) / 72.0;


            double wMm = target.Width * pageWidthMm;
            double hMm = target.Height * pageHeightMm;
            double leftMm = target.Left * pageWidthMm;
            double topMm = target.Top * pageHeightMm;

            //** LinePropertyWindow에 보내기
            _lineEditor.UpdateValues(leftMm, topMm, wMm, hMm);
        }

        /// <summary>
        /// Returns a solid brush with each RGB channel inverted. For example, (200, 50, 0) becomes
        /// (55, 205, 255). Because Color.FromRgb is used, the result is always fully opaque.
        /// Brushes that are not solid are returned unchanged.
        /// </summary>
        private Brush MakeNegativeBrush(Brush original)
        {
            if (original is SolidColorBrush scb)
            {
                // 기존 색상
                Color c = scb.Color;
                // 반전색 생성
                return new SolidColorBrush(Color.FromRgb(
                    (byte)(255 - c.R),
                    (byte)(255 - c.G),
                    (byte)(255 - c.B)
                ));
            }

            return original; // 반전 불가 → 원래 브러시 유지
        }

        /// <summary>
        /// Adds an element to the selection with a selection adorner. Disabled elements are
        /// ignored, and an element already selected is not added again, so it never gets a second
        /// adorner.
        /// </summary>
        private async void AddToSelection(FrameworkElement fe)
        {
            if (!fe.IsEnabled) return;

            var layer = AdornerLayer.GetAdornerLayer(fe);
            if (!selectedElements.Contains(fe))
            {
                selectedElements.Add(fe);
                layer?.Add(new SelectionAdorner(fe));
            }
        }

        /// <summary>
        /// Shows the link viewer adorner for an element. This only happens when exactly one element
        /// is selected and the element has a link target.
        /// </summary>
        private void ShowLinkAdorner(UIElement element)
        {
            var layer = AdornerLayer.GetAdornerLayer(element);
            if (layer == null) return;
            if (selectedElements.Count != 1) return;    // 1개만 선택한 경우에만 link viewer 표시

            var adorners = layer.GetAdorners(element);

            // Any existing link adorner on the element is removed first, so repeated selection
            // does not stack adorners. This removal happens even when the target turns out to be
            // empty.
            if (adorners != null)
            {
                foreach (var a in adorners)
                {
                    if (a is LinkAdorner) { layer.Remove(a); }
                }
            }

            string target = LinkProperties.GetLinkTarget(element);
            if (string.IsNullOrEmpty(target)) return;

            var adorner = new LinkAdorner(element, target);

            // Clicking the link in the adorner is routed to the PDF link handler with the target
            // string.
            adorner.LinkClicked += t => HandlePdfLinkClick(t);
            layer.Add(adorner);
        }
        /// <summary>
        /// Removes only LinkAdorners from one element and leaves its other adorners in place.
        /// </summary>
        private void RemoveLinkAdorner(UIElement element)
        {
            var layer = AdornerLayer.GetAdornerLayer(element);
            if (layer == null) return;

            var adorners = layer.GetAdorners(element);
            if (adorners == null) return;

            foreach (var a in adorners)
            {
                if (a is LinkAdorner) layer.Remove(a);
            }
        }
        /// <summary>
        /// Removes link adorners from every direct child of the overlay canvas.
        /// </summary>
        private void RemoveLinkAdorner() // 이전 Link Adorner 완전 지우기
        {
            foreach (UIElement element in canvasOverlay.Children)
            {
                RemoveLinkAdorner(element);
            }
        }
        /// <summary>
        /// Removes stamp adorners, line thumbs and link adorners. It returns early if the selection
        /// list was never created.
        /// </summary>
        private void ClearSelection()
        {
            if (selectedElements == null) return;

            ClearStampsAdorners();
            ClearLineThumbs();

            RemoveLinkAdorner();
        }

        /// <summary>
        /// Makes one element the whole selection and attaches its editing aids. Null is ignored,
        /// which lets callers pass the result of a redraw without checking it.
        /// </summary>
        private void SelectSingle(FrameworkElement fe)
        {
            if (fe == null) return;
            ClearSelection();
            AddToSelection(fe);
            SelectedElement = fe;

            // If a rectangle or stamp property window is already open, the same handler as a
            // double-click runs for the new element, so the open window moves to it.
            if (_rectEditor != null) HandleRectDoubleClick(fe);

            if (_stampEditor != null) HandleStampDoubleClick(fe);

            // AddToSelection has already given the element its one selection adorner (a line's
            // marks the line itself); lines get end and centre thumbs below.
            var layer = AdornerLayer.GetAdornerLayer(fe);

            // resize adorner
            if (ResizeProperties.GetIsResizable(fe))
            {
                // Resizable lines get endpoint and centre thumbs. Other resizable elements get a
                // ResizeAdorner whose completion refreshes the property windows.
                if (fe is Line l)
                {
                    CreateLineThumbs(l);
                }
                else
                {
                    currentAdorner = new ResizeAdorner(fe, DataContext as mainViewModel, imagePage);

                    // update property window after resizing
                    currentAdorner.ResizeCompleted += () => {
                        UpdatePropertyWindow(fe);
                        UpdateStampPropertyWindow(fe);
                    };

                    layer?.Add(currentAdorner);
                }
            }

            // The link adorner is only considered when the element has a link target attached.
            if (LinkProperties.GetLinkTarget(fe) != null)
            {
                ShowLinkAdorner(fe);
            }
            canvasFocusProxy.Focus();
            Keyboard.Focus(canvasFocusProxy); // 또는 canvasOverlay
        }

        /// <summary>
        /// Builds the drag thumbs for a selected line: one at each end and one at the midpoint. The
        /// shared points and lines lists are reset, so they only ever describe this one line.
        /// </summary>
        private void CreateLineThumbs(Line line)
        {
            points.Clear();
            lines.Clear();

            // 시작점
            double sx = line.X1, sy = line.Y1;
            double ex = line.X2, ey = line.Y2;

            var startThumb = CreateThumb(sx, sy, "StartArrow");
            var endThumb = CreateThumb(ex, ey, "EndArrow");


            string linkUrl = "";

            // The line's URL field is read from its DataTableRectPlacement row to find its arrow
            // caps. If no row matches, an empty string is parsed.
            foreach (DataSet1.DataTableRectPlacementRow r in viewModel.dataSet1.DataTableRectPlacement)
            {
                if (r.ID == line.Tag.ToString())
                {
                    linkUrl = r.URL;
                    break;
                }
            }

            var (startCap, endCap) = viewModel.ParseArrowUrl(linkUrl);

            // Thumb에 방향 저장
            ThumbLineCap.SetCap(startThumb, startCap);
            ThumbLineCap.SetCap(endThumb, endCap);

            points.Add(startThumb);
            points.Add(endThumb);
            lines.Add(line);

            EnableThumbDrag(startThumb, line);
            EnableThumbDrag(endThumb, line);

            // All three thumbs are added to lineThumbs so they can be removed together later.
            lineThumbs.Add(startThumb);
            lineThumbs.Add(endThumb);

            // The centre thumb sits at the midpoint. For example, a line from (0,0) to (100,40)
            // gives (50,20).
            double cx = (sx + ex) / 2;
            double cy = (sy + ey) / 2;
            Thumb centerThumb = CreateCenterThumb(cx, cy);

            EnableCenterThumbDrag(centerThumb, line);
            points.Add(centerThumb);
            lineThumbs.Add(centerThumb);
        }

        /// <summary>
        /// Creates the 24 × 24 move handle for a line and places it on the overlay canvas.
        /// </summary>
        private Thumb CreateCenterThumb(double x, double y)
        {
            Thumb t = new Thumb
            {
                Tag = "line_center_thumb",
                Width = 24,     // 크게
                Height = 24,    // 크게
                Background = Brushes.Transparent,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.SizeAll
            };

            // Half the size is subtracted so the thumb is centred on the given point. For example,
            // a point at (50,20) puts the thumb's corner at (38,8). The highest Z-index keeps it
            // above every other element.
            Canvas.SetLeft(t, x - t.Width / 2);
            Canvas.SetTop(t, y - t.Height / 2);
            Panel.SetZIndex(t, int.MaxValue);
            canvasOverlay.Children.Add(t);

            // 드래그 상태 표시
            t.DragStarted += (s, e) => { isChildDragging = true; };
            t.DragCompleted += (s, e) => { isChildDragging = false; };

            return t;
        }
    }
}
