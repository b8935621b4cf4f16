/*
 * Builds the WPF elements that stand for annotations on the canvasOverlay layer: images (stamps),
 * text blocks, rectangles, ellipses, lines and link rectangles. Most placement methods set
 * Canvas.Left/Top and a z-index, add the element, give it a RenderTransform with rotation first
 * and translation last, and wire focus, right-click and optional drag handlers. A right-click on
 * any placed element picks the selection and opens a menu that copies, reorders, deletes or edits
 * it. Reordering goes through NormalizeZIndex, which renumbers every canvas child from 0 and
 * leaves the shared zindex counter at the child count. SelectStamp sizes a stamp from its table
 * row in points, converted with pt2px, and shows a floating preview for placement.
 */
using BarcodeStandard;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using PDFNET;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlTypes;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Policy;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Xml.Linq;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace PDFNET
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    ///
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Copies the text, font, colour and spacing properties into a new, unplaced TextBlock.
        /// Tag, position, transforms and event handlers are not copied. LineStackingStrategy is set
        /// to BlockLineHeight instead of being copied, so the copied LineHeight sets the line
        /// spacing of the clone.
        /// </summary>
        private TextBlock CloneTextBlock(TextBlock original)
        {
            return new TextBlock
            {
                Text = original.Text,
                Opacity = original.Opacity,
                FontFamily = original.FontFamily,
                FontSize = original.FontSize,
                Foreground = original.Foreground,
                FontWeight = original.FontWeight,
                FontStyle = original.FontStyle,
                TextDecorations = original.TextDecorations,
                Background = original.Background,
                TextAlignment = original.TextAlignment,
                Padding = original.Padding,
                Margin = original.Margin,
                LineHeight = original.LineHeight,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
        }
        /// <summary>
        /// Sources that are not a BitmapSource are returned unchanged. Bitmaps are converted to
        /// Bgra32, alpha is set to 0 on each pixel whose RGB exactly equals the key, and the result
        /// is a new WriteableBitmap with the source DPI. The top byte of argb is ignored. Example:
        /// 0xFFFFFF gives rT = gT = bT = 255, so only pure white becomes transparent and
        /// (254,255,255) stays opaque.
        /// </summary>
        public static ImageSource MakeColorTransparent(
            ImageSource src, int argb)          // argb : 0x00RRGGBB
        {
            if (src is not BitmapSource bmpSrc) return src;

            // 1) 32 bpp ARGB に変換
            var fcb = new FormatConvertedBitmap(
                        bmpSrc,
                        PixelFormats.Bgra32,
                        null, 0);

            int width = fcb.PixelWidth;
            int height = fcb.PixelHeight;
            // Bgra32 has 4 bytes per pixel, and CopyPixels is asked for tightly packed rows. For a
            // 100×50 image, stride is 400 and the buffer is 20,000 bytes.
            int stride = (width * 4);
            var pixels = new byte[height * stride];
            fcb.CopyPixels(pixels, stride, 0);

            // 2) 対象色だけ A=0
            byte rT = (byte)((argb >> 16) & 0xFF);
            byte gT = (byte)((argb >> 8) & 0xFF);
            byte bT = (byte)(argb & 0xFF);

            // The loop steps one pixel at a time. Bgra32 is stored as B, G, R, A, so offsets 0 to
            // 2 hold the colour and offset 3 holds alpha. Colour bytes are left as they are, and
            // non-matching pixels keep their own alpha.
            for (int i = 0; i < pixels.Length; i += 4)
            {
                byte b = pixels[i + 0];
                byte g = pixels[i + 1];
                byte r = pixels[i + 2];

                if (r == rT && g == gT && b == bT)
                    pixels[i + 3] = 0;          // alpha => fully transparent
            }

            // 3) WriteableBitmap に再格納
            var wb = new WriteableBitmap(
                        width, height,
                        bmpSrc.DpiX, bmpSrc.DpiY,
                        PixelFormats.Bgra32,
                        null);

            // The whole buffer is written back in one call, using the same stride that was used to
            // read it.
            wb.WritePixels(new Int32Rect(0, 0, width, height),
                           pixels, stride, 0);

            return wb;   // ImageSource(Writeable派生)
        }
        /// <summary>
        /// Stretch.Fill scales the image to exactly widthPx × heightPx, ignoring its aspect ratio.
        /// The returned element is the same Image that has been added to canvasOverlay.
        /// </summary>
        private FrameworkElement setStampToCanvasOL(ImageSource imageSrc, double widthPx, double heightPx, double leftPx, double topPx, string guidStr,
            int Rotation, int _zindex, double _opacity, bool _isTransparent, int transparentColor, bool isResizable, bool canDrag, string URL)
        {
            // The colour key is applied before the Image is built, so the element shows the keyed
            // copy rather than the caller's source.
            if (_isTransparent)
            {
                imageSrc = MakeColorTransparent(imageSrc, transparentColor);
            }

            Image stampImage = new Image
            {
                Source = imageSrc,
                Width = widthPx,
                Height = heightPx,
                Stretch = Stretch.Fill,
                Opacity = _opacity,
            };


            // 配置
            Canvas.SetLeft(stampImage, leftPx);
            // Left/Top are the top-left corner before rotation. The rotation below is only a
            // render transform, so it does not move the layout position.
            Canvas.SetTop(stampImage, topPx);

            // アノテーション重複登録防止のためタグを付ける
            stampImage.Tag = guidStr;
            // フォーカス可能にする
            stampImage.Focusable = true;
            // フォーカスを得たら選択状態にする
            stampImage.GotFocus += (s, e) =>
            {
                // Selecting a placed stamp first leaves any drawing mode. Marking the event
                // handled stops the focus event from routing further.
                viewModel.CurrentMode = CanvasMode.None;
                SelectSingle(s as FrameworkElement);
                e.Handled = true;
            };
            // Right-click opens the shared selection menu built in Element_MouseRightButtonUp.
            stampImage.MouseRightButtonUp += Element_MouseRightButtonUp;
            // フォーカスを失ったら、アドーナを削除
            stampImage.LostFocus += (s, e) => { ClearStampsAdorners(); };
            // zindexを付与
            Panel.SetZIndex(stampImage, _zindex);
            // リストに追加
            canvasOverlay.Children.Add(stampImage);
            // Rotation is applied about the centre worked out from the Width/Height set above. For
            // example, a 200×100 stamp turns about (100, 50). The TranslateTransform is added last
            // with a zero offset.
            TransformGroup tg = new TransformGroup();
            RotateTransform rotate = new RotateTransform(Rotation);
            rotate.CenterX = stampImage.Width / 2;
            rotate.CenterY = stampImage.Height / 2;
            tg.Children.Add(rotate);
            TranslateTransform translate = new TranslateTransform();
            tg.Children.Add(translate);
            stampImage.RenderTransform = tg;
            // The link URL and the resize flag are stored as attached properties on the element.
            LinkProperties.SetLinkTarget(stampImage, URL);
            ResizeProperties.SetIsResizable(stampImage, isResizable);
            if (canDrag)
            {
                EnableDrag(stampImage); // ドラッグを有効化
            }
            return stampImage;
        }

        // PDF→Canvas 変換済みの left/top（px）と角度（Rotation）で配置する版
        private void setElementToCanvasOL(FrameworkElement element, double leftPx, double topPx, string guidStr,
            int Rotation, int _zindex)
        {
            // Unlike the other placement methods, this one wires no focus, right-click or drag
            // handlers. It only tags the element, positions it, sets its z-index and adds it to
            // canvasOverlay.
            element.Tag = guidStr;
            // -------------------------
            // 1) Canvas に置くだけのロジック
            // -------------------------
            // もし既に DB や PDF から計算した left/top が px で来ているならそのまま使う
            Canvas.SetLeft(element, leftPx);
            Canvas.SetTop(element, topPx);

            // zindex（_zindex は呼び出し元で PDF -> UI インデックスに変換済み想定）
            Panel.SetZIndex(element, _zindex);
            canvasOverlay.Children.Add(element);

            // This builds the same rotate-then-translate group as the other placements, with the
            // angle starting at 0.
            TransformGroup tg = new TransformGroup();
            RotateTransform rotate = new RotateTransform(0);
            rotate.CenterX = element.Width / 2;
            rotate.CenterY = element.Height / 2;
            tg.Children.Add(rotate);

            TranslateTransform translate = new TranslateTransform();
            tg.Children.Add(translate);

            element.RenderTransform = tg;
        }

        // PDF→Canvas 変換済みの left/top（px）と角度（Rotation）で配置する版
        private void setAnnotationRectToCanvasOL(Rectangle rect, double leftPx, double topPx,
            int Rotation, int _zindex, bool CanSelect = false, bool CanDrag = false)
        {
            // The selection and right-click handlers are attached only when CanSelect is true. The
            // link-opening handler further down is attached in every case.
            if (CanSelect == true)
            {
                // フォーカスを得たら選択状態にする
                rect.GotFocus += (s, e) =>
                {
                    viewModel.CurrentMode = CanvasMode.None;
                    SelectSingle(s as FrameworkElement);
                    e.Handled = true;
                };
                // フォーカスを失ったら、アドーナを削除
                rect.LostFocus += (s, e) => { ClearStampsAdorners(); };
                rect.MouseRightButtonUp += Element_MouseRightButtonUp;
            }
            // URLを引き継ぎ
            string url = LinkProperties.GetLinkTarget(rect);
            rect.Tag = url;
            rect.ToolTip = $"リンクを開く\nType: {PdfLinkHelper.DetectLinkType(url)}\nTarget: {url}";
            rect.MouseDown += (s, e) =>
            {
                // The URL is read back from Tag at click time, so a later change to Tag changes
                // which link opens. The handler is on MouseDown, so any mouse button triggers it.
                string url = rect.Tag.ToString();
                HandlePdfLinkClick(url);
            };
            // 配置
            Canvas.SetLeft(rect, leftPx);
            Canvas.SetTop(rect, topPx);

            // zindex（_zindex は呼び出し元で PDF -> UI インデックスに変換済み想定）
            Panel.SetZIndex(rect, _zindex);
            canvasOverlay.Children.Add(rect);

            // This is the same transform group with a 0 angle as in setElementToCanvasOL. Drag is
            // enabled only when CanDrag is true.
            TransformGroup tg = new TransformGroup();
            RotateTransform rotate = new RotateTransform(0);
            rotate.CenterX = rect.Width / 2;
            rotate.CenterY = rect.Height / 2;
            tg.Children.Add(rotate);

            TranslateTransform translate = new TranslateTransform();
            tg.Children.Add(translate);

            rect.RenderTransform = tg;
            if (CanDrag)
            {
                EnableDrag(rect);
            }
        }

        /// <summary>
        /// Takes each thumb in lineThumbs off the canvas, then empties the list so the next line
        /// selection starts with none.
        /// </summary>
        private void ClearLineThumbs()
        {
            foreach (var t in lineThumbs)
            {
                canvasOverlay.Children.Remove(t);
            }
            lineThumbs.Clear();
        }

        /// <summary>
        /// A line is placed through its own X1/Y1/X2/Y2 canvas coordinates rather than
        /// Canvas.Left/Top, and it gets no rotate/translate group. The isResizable flag is stored,
        /// while drag is always enabled.
        /// </summary>
        private FrameworkElement setLineToCanvasOL(Line line, double x1, double y1, double x2, double y2,
            string guidStr, string URL, int _zindex, bool isResizable)
        {
            // Tag 設定（アノテーション識別）
            line.Tag = guidStr;
            // Without Focusable, the GotFocus handler below would never fire and the line could
            // not be selected.
            line.Focusable = true;

            //// ✅ WPF標準のfocus罫線（点線）を抑制
            line.FocusVisualStyle = null;

            // ✅ アンチエイリアスを無効化し、グレー表示を防ぐ
            line.SnapsToDevicePixels = true;

            ResizeProperties.SetIsResizable(line, isResizable);

            // フォーカスを得たら選択状態にする
            line.GotFocus += (s, e) =>
            {
                viewModel.CurrentMode = CanvasMode.None;
                SelectSingle(s as FrameworkElement);
                e.Handled = true;
            };
            // フォーカスを失ったら、アドーナを削除
            line.LostFocus += (s, e) =>
            {
                // Losing focus removes the stamp adorners, the line thumbs and the link adorner,
                // since a selected line can show all three.
                ClearStampsAdorners();
                ClearLineThumbs();
                RemoveLinkAdorner();
            };
            line.MouseRightButtonUp += Element_MouseRightButtonUp;

            // 線の座標
            line.X1 = x1;
            line.Y1 = y1;
            line.X2 = x2;
            line.Y2 = y2;

            // Canvas への配置
            canvasOverlay.Children.Add(line);
            Panel.SetZIndex(line, _zindex);

            // 矢印描画
            // 矢印描画（アノテーション作成時）
            DrawArrowLine(canvasOverlay, line, URL);

            // ドラッグ有効化
            EnableDrag(line);
            return line;
        }


        /// <summary>
        /// ドラッグ終了時などに呼ばれるイベントハンドラ
        /// </summary>
        private void LineCoordinate_Changed(object sender, EventArgs e)
        {
            // Senders that are not a Line are ignored. The line's Tag holds its row ID, and the
            // row is looked up in DataTableRectPlacement. If no row matches, nothing is redrawn.
            var line = sender as Line;
            if (line != null)
            {
                // Tag is id
                string id = line.Tag.ToString();
                // from DB
                var row = viewModel.dataSet1.DataTableRectPlacement.FirstOrDefault(r => r.ID == id);
                if (row != null)
                {
                    string url = row.URL;
                    DrawArrowLine(canvasOverlay, line, url);
                }
            }
        }

        /// <summary>
        /// This follows the same steps as the stamp placement: guid tag, selection, right-click and
        /// focus-loss handlers, position, z-index, then rotate and translate transforms. It ends by
        /// setting the resize and link attached properties, with drag enabled only when canDrag is
        /// true.
        /// </summary>
        private FrameworkElement setRectangleToCanvasOL(Rectangle rect, double leftPx, double topPx, string guidStr,
            int Rotation, int _zindex, string URL, bool isResizeable, bool canDrag)
        {
            rect.Tag = guidStr;

            // フォーカスを得たら選択状態にする
            rect.GotFocus += (s, e) => {
                viewModel.CurrentMode = CanvasMode.None;
                SelectSingle(s as FrameworkElement);
                e.Handled = true;
            };
            // フォーカスを失ったら、アドーナを削除
            rect.LostFocus += (s, e) => { ClearStampsAdorners(); };
            rect.MouseRightButtonUp += Element_MouseRightButtonUp;

            // 配置
            Canvas.SetLeft(rect, leftPx);
            Canvas.SetTop(rect, topPx);

            // zindex（_zindex は呼び出し元で PDF -> UI インデックスに変換済み想定）
            Panel.SetZIndex(rect, _zindex);
            canvasOverlay.Children.Add(rect);

            // The Rotation argument is not used for this group; the angle starts at 0 and is
            // centred on the rectangle's Width/Height.
            TransformGroup tg = new TransformGroup();
            RotateTransform rotate = new RotateTransform(0);
            rotate.CenterX = rect.Width / 2;
            rotate.CenterY = rect.Height / 2;
            tg.Children.Add(rotate);

            TranslateTransform translate = new TranslateTransform();
            tg.Children.Add(translate);

            rect.RenderTransform = tg;
            ResizeProperties.SetIsResizable(rect, isResizeable);
            LinkProperties.SetLinkTarget(rect, URL);

            // ドラッグ有効化
            if (canDrag)
            {
                EnableDrag(rect);
            }
            return rect;
        }

        /// <summary>
        /// The ellipse is handled exactly like setRectangleToCanvasOL, including the 0-angle
        /// rotation centred on Width/Height.
        /// </summary>
        private FrameworkElement setEllipseToCanvasOL(Ellipse ellipse, double leftPx, double topPx, string guidStr,
            int Rotation, int _zindex, string URL, bool isResizeable, bool canDrag)
        {
            ellipse.Tag = guidStr;
            // フォーカスを得たら選択状態にする
            ellipse.GotFocus += (s, e) => { 
                viewModel.CurrentMode = CanvasMode.None;
                SelectSingle(s as FrameworkElement);
                e.Handled = true;
            };
            // フォーカスを失ったら、アドーナを削除
            ellipse.LostFocus += (s, e) => { ClearStampsAdorners(); };
            ellipse.MouseRightButtonUp += Element_MouseRightButtonUp;

            // 配置
            Canvas.SetLeft(ellipse, leftPx);
            Canvas.SetTop(ellipse, topPx);

            // zindex（_zindex は呼び出し元で PDF -> UI インデックスに変換済み想定）
            Panel.SetZIndex(ellipse, _zindex);
            canvasOverlay.Children.Add(ellipse);

            TransformGroup tg = new TransformGroup();
            RotateTransform rotate = new RotateTransform(0);
            rotate.CenterX = ellipse.Width / 2;
            rotate.CenterY = ellipse.Height /2;
            tg.Children.Add(rotate);

            TranslateTransform translate = new TranslateTransform();
            tg.Children.Add(translate);

            ellipse.RenderTransform = tg;
            ResizeProperties.SetIsResizable(ellipse, isResizeable);
            LinkProperties.SetLinkTarget(ellipse, URL);

            // ドラッグ有効化
            if (canDrag)
            {
                EnableDrag(ellipse);
            }
            return ellipse;
        }

        /// <summary>
        /// PDF座標ベースで TextBlock を Canvas に配置する
        /// </summary>
        private FrameworkElement setTextblockToCanvasOL(TextBlock tb, double widthPx, double heightPx, double leftPx, double topPx,
            string guidStr, int Rotation, int _zindex, bool isResizable, bool CanDrag, string URL)
        {
            // If either size is 0, the block is measured with unlimited space, and both width and
            // height are replaced by its natural size. Example: with widthPx 120 and heightPx 0,
            // both values come from DesiredSize.
            if (widthPx == 0 | heightPx == 0)
            {
                // 描画幅/高さを強制的に計算
                tb.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                widthPx = tb.DesiredSize.Width;
                heightPx = tb.DesiredSize.Height;
            }
            // --- ③ Canvas 上に配置（Left/Top は左上基準なので中心位置から引く） ---
            Canvas.SetLeft(tb, leftPx - (widthPx / 2));
            Canvas.SetTop(tb, topPx - (heightPx / 2));

            tb.Tag = guidStr;
            // フォーカス可能にする
            tb.Focusable = true;
            // フォーカスを得たら選択状態にする
            tb.GotFocus += (s, e) => {
                viewModel.CurrentMode = CanvasMode.None;
                SelectSingle(s as FrameworkElement);
                e.Handled = true;
            };
            tb.MouseRightButtonUp += Element_MouseRightButtonUp;
            // フォーカスを失ったら、アドーナを削除
            tb.LostFocus += (s, e) => { ClearStampsAdorners(); };
            // zindexを付与
            Panel.SetZIndex(tb, _zindex);

            // --- ④ Canvas に追加 ---
            canvasOverlay.Children.Add(tb);

            TransformGroup tg = new TransformGroup();
            // Rotation and scaling both pivot on the same centre that was used for positioning, so
            // the text turns and grows in place.
            RotateTransform rotate = new RotateTransform(Rotation);
            rotate.CenterX = widthPx / 2;
            rotate.CenterY = heightPx / 2;
            tg.Children.Add(rotate);
            var dpi = VisualTreeHelper.GetDpi(tb);
            // The scale factor is Zoom × the DPI scale read after the block was added to the
            // canvas. Example: Zoom 1.5 at DpiScaleX 1.25 gives 1.875. As a render transform, it
            // leaves the layout size at widthPx × heightPx.
            ScaleTransform scale = new ScaleTransform(viewModel.Zoom * dpi.DpiScaleX, viewModel.Zoom * dpi.DpiScaleY, widthPx / 2, heightPx / 2);
            tg.Children.Add(scale);
            TranslateTransform translate = new TranslateTransform();
            tg.Children.Add(translate);

            tb.RenderTransform = tg;

            // URLを設定
            if (!string.IsNullOrEmpty(URL))
            {
                LinkProperties.SetLinkTarget(tb, URL);
            }

            if (CanDrag)
            {
                // ドラッグ有効化
                EnableDrag(tb);
            }

            return tb;
        }

        private void Element_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // With Ctrl held, the element is added to the selection and becomes the primary one.
            // An element not yet selected replaces the selection. Right-clicking an element that
            // is already selected keeps the group, so the menu acts on all of them.
            var element = sender as FrameworkElement;
            // ⌨️ Keyboard.IsKeyDown() は現在の物理キー状態をリアルタイムに取得します
            // 	C# のキー列挙型 Key では Vキーは Key.V、Ctrlキーは Key.LeftCtrl または Key.RightCtrl
            if (Keyboard.IsKeyDown(System.Windows.Input.Key.LeftCtrl) || Keyboard.IsKeyDown(System.Windows.Input.Key.RightCtrl))
            {
                AddToSelection(element);
                SelectedElement = element;
            }
            else if (!selectedElements.Contains(element))
            {
                ClearSelection();
                AddToSelection(element);
                SelectedElement = element;
            }

            // Nothing to act on, so no menu is shown.
            if (selectedElements.Count == 0) return;

            // 複数選択時の共通メニュー
            var menu = new ContextMenu();
            menu.ContextMenuOpening += canvasGrid_ContextMenuOpening;
            var copyItem = new MenuItem
            {
                Header = "コピー"
            };
            copyItem.Click += (s, ev) => CopyAnnotation();
            var frontItem = new MenuItem
            {
                Header = "前面へ"
            };
            frontItem.Click += (s, ev) => BringToFront(selectedElements);

            var backItem = new MenuItem
            {
                Header = "背面へ"
            };
            backItem.Click += (s, ev) => SendToBack(selectedElements);

            var deleteItem = new MenuItem
            {
                Header = "削除"
            };
            deleteItem.Click += (s, ev) => DeleteElement(selectedElements);

            var propertyItem = new MenuItem
            {
                Header = "プロパティ"
            };
            propertyItem.Click += (s, ev) => openPropertyWindow(SelectedElement);

            menu.Items.Add(copyItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(frontItem);
            menu.Items.Add(backItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(deleteItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(propertyItem);

            // The menu opens at the pointer straight away. Marking the event handled keeps the
            // right-click from reaching handlers further up the tree.
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
            e.Handled = true;
        }

        private void openPropertyWindow(FrameworkElement element)
        {
            // The property editor is chosen by element type, and rectangles and ellipses share one
            // handler. Null or any other type does nothing.
            if (element is System.Windows.Controls.TextBlock)
            {
                HandleTextBlockDoubleClick(element);
            } else if(element is System.Windows.Shapes.Rectangle || element is System.Windows.Shapes.Ellipse)
            {
                HandleRectDoubleClick(element);
            }
            else if(element is System.Windows.Controls.Image)
            {
                HandleStampDoubleClick(element);
            }
            else if(element is System.Windows.Shapes.Line)
            {
                HandleLineDoubleClick(element);
            }
        }

        /// <summary>
        /// キャンバス上の z-index を正規化し、
        /// viewModel.dataSet1 の zindex プロパティも更新する
        /// </summary>
        private void NormalizeZIndex()
        {
            // キャンバス上の全要素を取得
            var elems = new List<(FrameworkElement elem, int z)>();
            // The children are collected with their current Panel.ZIndex values, for sorting
            // below.
            foreach (FrameworkElement child in canvasOverlay.Children)
            {
                int z = Panel.GetZIndex(child);
                elems.Add((child, z));
            }

            // 既存 z 値順にソート
            var sorted = elems.OrderBy(x => x.z).ToList();

            // 0 から順に再割り当て & データ側も書き戻し
            int next = 0;
            // OrderBy is stable, so equal z values keep their order in Children. Example: z values
            // 5, 5, 12, -1 become 1, 2, 3, 0, and zindex ends at 4.
            foreach (var pair in sorted)
            {
                // キャンバス上の z-index 更新
                Panel.SetZIndex(pair.elem, next);
                // dataSet1 の zindex プロパティ更新
                changeZindex(pair.elem, next);
                next++;
            }

            // 次の z 値カウンタを更新
            zindex = next;
        }

        /// <summary>
        /// Each element is moved to the end of Children and gets the counter plus one through
        /// changeZindex. The canvas is normalised after each element, which resets the counter to
        /// the child count before the next element is handled.
        /// </summary>
        private void BringToFront(List<FrameworkElement> elements)
        {
            // 選択要素にて
            foreach (var elem in elements)
            {
                // Canvas から一旦削除
                canvasOverlay.Children.Remove(elem);
                // frontmostへ再追加（最後に事項することで一番前に表示される）
                zindex = zindex + 1;
                canvasOverlay.Children.Add(elem);
                changeZindex(elem, zindex);
                NormalizeZIndex();
            }
        }
        /// <summary>
        /// The target is one below the smallest zindex found in the stamp, text and rect tables.
        /// Example: a minimum of 0 gives -1. The element is reinserted at index 0 of Children
        /// before the canvas is normalised.
        /// </summary>
        private void SendToBack(List<FrameworkElement> elements)
        {
            foreach (var elem in elements)
            {
                int zPos = 0;
                zPos = minOrder() - 1;

                // Canvas から一旦削除
                canvasOverlay.Children.Remove(elem);
                // 最背面へ再挿入（Canvas.Children.Insert(0, elem) で一番後ろに置く）
                canvasOverlay.Children.Insert(0, elem);
                changeZindex(elem, zPos);

                NormalizeZIndex();
            }
        }

        /// <summary>
        /// The loop runs over a ToList snapshot, so it still completes if removeObject changes the
        /// list it was given, such as selectedElements.
        /// </summary>
        private void DeleteElement(List<FrameworkElement> elements)
        {
            // ② 各要素を削除
            foreach (var elem in elements.ToList())
            {
                removeObject(elem);
            }
        }

        /// <summary>
        /// The search starts from 1,000,000, so with all three tables empty that value is returned.
        /// TryParse leaves 0 when a value does not parse. Example: zindex values 3, "abc" and 7
        /// give 0.
        /// </summary>
        private int minOrder()
        {
            int zindexmin = 1000000;
            foreach (DataRow r in viewModel.dataSet1.DataTableStampPlacement.Rows)
            {
                int zindex = 0;
                int.TryParse(r["zindex"].ToString(), out zindex);
                if (zindex < zindexmin)
                {
                    zindexmin = zindex;
                }
            }
            foreach (DataRow r in viewModel.dataSet1.DataTableTextPlacement.Rows)
            {
                int zindex = 0;
                int.TryParse(r["zindex"].ToString(), out zindex);
                if (zindex < zindexmin)
                {
                    zindexmin = zindex;
                }
            }
            foreach (DataRow r in viewModel.dataSet1.DataTableRectPlacement.Rows)
            {
                int zindex = 0;
                int.TryParse(r["zindex"].ToString(), out zindex);
                if (zindex < zindexmin)
                {
                    zindexmin = zindex;
                }
            }
            return zindexmin;
        }
        private void SelectStamp(string path, System.Data.DataTable tbl)
        {
            // Returns quietly when the DataContext is not a mainViewModel, and warns when no page
            // is selected.
            if (this.DataContext is not mainViewModel vm)
                return;
            if (viewModel.PageVM.SelectedPage == null)
            {
                MessageBox.Show("先にページを選択してください。");
                return;
            }
            // 選択モードを解除
            vm.CurrentMode = CanvasMode.None;

            // スタンプ画像の選択
            ImageSource src = Imaging.LoadStampImage(path);
            if (src == null) return;

            // The default size is the image's own Width/Height. The next block replaces it when
            // the table has a row for this file.
            double width = src == null ? 0 : src.Width;
            double height = src == null ? 0 : src.Height;



            // The row is the first one whose filename text equals path exactly. The (short)
            // unboxing expects Int16 width/height columns. Example: with 1.5 px/pt, a 100 pt width
            // becomes 150 px.
            DataRow row = tbl.Rows.Cast<DataRow>().FirstOrDefault(r => r["filename"].ToString() == path);
            if (row != null)
            {
                short w = (short)row["width"];
                short h = (short)row["height"];
                width = w * pt2px();
                height = h * pt2px();
            }

            double opacity = 0.5;
            int _opacity;
            // forecolor is read as a percentage, so 80 gives an opacity of 0.8. With no row, the
            // null-conditional chain yields null, TryParse fails and the default 0.5 stays.
            if (int.TryParse(row?["forecolor"].ToString(), out _opacity))
            {
                opacity = _opacity / 100.0;
            }

            bool isTrans = false;
            // bool.TryParse accepts "True" or "False" in any case. Any other value, or no row,
            // leaves transparency off, and the key colour defaults to white (0xFFFFFF).
            bool.TryParse(row?["flgtransparent"].ToString(), out isTrans);
            int trColor = 0xffffff;
            int _trColor;
            if(int.TryParse(row?["transparentcolor"].ToString(), out _trColor))
            {
                trColor = _trColor;
            }

            viewModel.CurrentMode = CanvasMode.Stamp;

            if (isTrans)
            {
                // 指定色の部分を透明化、スタンプ画像のTransparent.ColorをArgbで指定（デフォルトは白=FFFFFF）
                src = MakeColorTransparent(src, trColor);
            }

            // IsHitTestVisible is false so the floating preview does not catch the mouse events
            // meant for the canvas under it.
            floatingStamp = new Image
            {
                Source = src,
                Width = width,
                Height = height,
                Opacity = opacity,
                IsHitTestVisible = false,
                Stretch = Stretch.Fill,
            };
            // 押下時に回転適用
            floatingStamp.RenderTransform = new RotateTransform(-viewModel.PageVM.SelectedPage.Rotation, width / 2, height / 2);
            // The preview is rotated by the negative of the page rotation about its centre, so a
            // page at 90 turns it by -90°. It is drawn one z above the current counter.
            Panel.SetZIndex(floatingStamp, zindex + 1);
            canvasOverlay.Children.Add(floatingStamp);
            vm.SelectedStampPath = path;
        }

        /// <summary>
        /// Gives pixels per point as the larger canvasGrid side divided by the larger page side.
        /// Example: a 612×792 pt page on a 918×1188 canvas gives 1188 / 792 = 1.5. Returns 0
        /// without a mainViewModel DataContext or a selected page.
        /// </summary>
        private double pt2px()
        {
            double pxPerPt = 0;
            if(this.DataContext is mainViewModel vm)
            {
                if (vm.PageVM.SelectedPage != null)
                {
                    double ptsize = Math.Max(vm.PageVM.SelectedPage.WidthPt, vm.PageVM.SelectedPage.HeightPt);
                    pxPerPt = Math.Max(canvasGrid.Width, canvasGrid.Height) / ptsize;
                }
            }
            return pxPerPt;
        }
        /// <summary>
        /// The mode is reset, and then, for a ToggleButton sender, the menu items are refreshed by
        /// calling the opening handler directly with null arguments. The menu then opens below the
        /// button.
        /// </summary>
        private void btnStamp_Click(object sender, RoutedEventArgs e)
        {
            viewModel.CurrentMode = CanvasMode.None;
            // 右クリック押下時と左クリック押下時
            if (sender is ToggleButton toggleButton)
            {
                // スタンプボタンのメニューを開くと同時にメニュー項目を更新
                btnStamp_ContextMenuOpening(toggleButton, null);
                btnStamp.ContextMenu.PlacementTarget = toggleButton;
                btnStamp.ContextMenu.Placement = PlacementMode.Bottom;
                btnStamp.ContextMenu.IsOpen = true;   // 必要に応じて開く
            }
        }

        /// <summary>
        /// Creates a new OcrService on each call and returns its pixel size for the selected page.
        /// </summary>
        private (int wPx, int hPx) getPDFpixelsize()
        {
            OcrService ocr = new OcrService();
            return ocr.getPDFpixelsize(viewModel.PageVM.SelectedPage);
        }
    }
}
