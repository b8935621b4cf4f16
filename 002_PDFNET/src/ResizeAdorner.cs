/*
 * Adorner that puts one bottom-right drag handle on a stamp image or rectangle placed on a canvas,
 * and resizes it about its centre. Each drag runs in order: DragStarted snapshots the element's
 * data row as JSON into the view model's log as undo data. DragDelta then repeatedly changes
 * Width, Height and canvas position, and with Shift held it keeps the aspect ratio on an axis
 * fixed once per drag. DragCompleted stores the final size as ratios of the rendered page image
 * through the view model and raises ResizeCompleted. The element's Tag must hold the row ID.
 */
using Newtonsoft.Json;
using System;
using System.Data;
using System.Linq;
using Size = System.Windows.Size;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Documents;

namespace PDFNET
{
    public class ResizeAdorner : Adorner
    {
        private mainViewModel vm;
        /// <summary>
        /// The rendered page image that stored sizes are measured against.
        /// </summary>
        private System.Windows.Controls.Image imagePage;
        private const double HANDLE_SIZE = 10;
        /// <summary>
        /// The adorner's own visual children; VisualChildrenCount and GetVisualChild expose them so
        /// the handle is drawn and can be hit-tested.
        /// </summary>
        private VisualCollection visuals;
        private Thumb bottomRight;
        private Canvas parentCanvas;

        /// <summary>
        /// Null until the first Shift-held delta of a drag decides which axis leads. It is reset on
        /// every drag start, so the choice lasts for exactly one drag.
        /// </summary>
        private bool? isHorizontalDominant = null;

        /// <summary>
        /// Raised only after the new size has been passed to the view model.
        /// </summary>
        public event Action ResizeCompleted;

        public ResizeAdorner(UIElement adornedElement, mainViewModel vm
            ,System.Windows.Controls.Image imagePage) : base(adornedElement)
        {
            this.vm = vm;
            this.imagePage = imagePage;
            // 親キャンバス（装飾対象の要素を囲むキャンバス）を取得
            parentCanvas = VisualTreeHelper.GetParent(adornedElement) as Canvas;

            //VisualCollectionの作成
            visuals = new VisualCollection(this);

            bottomRight = new Thumb
            {
                Width = 32,
                Height = 32,
                Background = Brushes.Transparent,
                ToolTip = "Shift押下時は縦横比を固定してリサイズ"
            };

            //ThumbのデータテンプレートをXAMLで作るのはめんどくさいのでハードにやる！
            ControlTemplate template = new ControlTemplate(typeof(Thumb));
            // The template is a 32×32 white grid holding a red-outlined square of HANDLE_SIZE at
            // its top left, with a dark red triangle drawn over it.
            FrameworkElementFactory grid = new FrameworkElementFactory(typeof(Grid));
            grid.SetValue(Grid.WidthProperty, 32.0);
            grid.SetValue(Grid.HeightProperty, 32.0);
            grid.SetValue(Grid.BackgroundProperty, Brushes.White);

            FrameworkElementFactory rect = new FrameworkElementFactory(typeof(System.Windows.Shapes.Rectangle));
            rect.SetValue(System.Windows.Shapes.Rectangle.StrokeProperty, Brushes.Red);
            rect.SetValue(System.Windows.Shapes.Rectangle.StrokeThicknessProperty, 1.0);
            rect.SetValue(System.Windows.Shapes.Rectangle.WidthProperty, HANDLE_SIZE);
            rect.SetValue(System.Windows.Shapes.Rectangle.HeightProperty, HANDLE_SIZE);
            rect.SetValue(System.Windows.Shapes.Rectangle.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Left);
            rect.SetValue(System.Windows.Shapes.Rectangle.VerticalAlignmentProperty, System.Windows.VerticalAlignment.Top);

            FrameworkElementFactory path = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
            path.SetValue(System.Windows.Shapes.Path.FillProperty, Brushes.DarkRed);
            // The triangle's points are (10,10), (0,10) and (10,0), which fill the lower-right
            // half of the 10×10 square.
            path.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M10,10 L0,10 L10,0 L10,10 Z"));

            //ツリーを作る
            grid.AppendChild(rect);
            grid.AppendChild(path);

            //テンプレートにグリッドを追加する
            template.VisualTree = grid;

            bottomRight.Template = template;
            bottomRight.Cursor = Cursors.SizeAll;
            bottomRight.IsHitTestVisible = true;

            //Thumbのドラッグのイベントハンドラ
            bottomRight.DragDelta += BottomRight_DragDelta;
            bottomRight.DragCompleted += BottomRight_DragCompleted;
            bottomRight.DragStarted += BottomRight_DragStarted;

            IsHitTestVisible = true;
            visuals.Add(bottomRight);
        }

        private void BottomRight_DragStarted(object sender, System.Windows.Controls.Primitives.DragStartedEventArgs e)
        {
            isHorizontalDominant = null;

            //Adornerが包んでいるもの
            FrameworkElement element = this.AdornedElement as FrameworkElement;
            // A missing Tag gives a null id, and then no undo entry is written.
            string id = element?.Tag?.ToString();

            System.Data.DataRow dr = null;
            string functionName = "";
            string tableName = "";
            // An Image maps to the stamp table and a Rectangle to the rect table; any other
            // element type leaves the row null and skips logging.
            if (this.AdornedElement is System.Windows.Controls.Image)
            {
                dr = vm.dataSet1.DataTableStampPlacement.FirstOrDefault(r => r.ID == id);
                tableName = "DataTableStampPlacement";
                functionName = "EditStamp";
            }
            else if (this.AdornedElement is System.Windows.Shapes.Rectangle)
            {
                dr = vm.dataSet1.DataTableRectPlacement.FirstOrDefault(r => r.ID == id);
                tableName = "DataTableRectPlacement";
                functionName = "EditRect";
            }
            if (!String.IsNullOrEmpty(id) && dr != null)
            {
                // The row's values before any delta, serialized as a JSON array, become the undo
                // state; the redo argument is still null at this point.
                string jsonStr_undo = JsonConvert.SerializeObject(dr.ItemArray);
                vm.undoIndex = vm.Add2logRow(functionName, tableName, id, null, jsonStr_undo);
            }
        }

        private void BottomRight_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            //リサイズしたのでDBに書き戻す
            FrameworkElement element = this.AdornedElement as FrameworkElement;
            if (element != null)
            {
                double newWidth = element.ActualWidth;
                double newHeight = element.ActualHeight;
                // Sizes are stored relative to the page as rendered; for example, an element 150
                // wide over a page image 600 wide gives 0.25. Width and height are scaled by the
                // page's width and height separately.
                double imgScale = newWidth / imagePage.ActualWidth;
                double imgScaleV = newHeight / imagePage.ActualHeight;
                string id = element.Tag.ToString();
                vm.UpdateSize_PlacementTable(id, imgScale, imgScaleV);

                ResizeCompleted?.Invoke();
            }

        }

        private void BottomRight_DragDelta(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            // 移動・リサイズは AdornedElement に対して行う
            FrameworkElement element = this.AdornedElement as FrameworkElement;
            if (element != null)
            {
                // This uses the set Width and Height, not ActualWidth, so the element needs
                // explicit sizes; an unset size is NaN and would carry through every result.
                double originalWidth = element.Width;
                double originalHeight = element.Height;

                // ドラッグした分だけサイズを変更
                double newWidth = originalWidth + e.HorizontalChange;
                double newHeight = originalHeight + e.VerticalChange;
                // The ratio comes from the size before this delta, so each step keeps whatever
                // proportion the element currently has.
                double aspectRatio = originalWidth / originalHeight;

                bool keepRatio = System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift);
                if (keepRatio)
                {
                    if (isHorizontalDominant == null)
                    {
                        // どちらの方向性が強いかを計算
                        var hor = Math.Abs(e.HorizontalChange);
                        // The vertical change is scaled by the ratio to compare it in width units.
                        // For example, with ratio 2, dx 10 and dy 6 give 10 against 12, so height
                        // leads.
                        var ver = Math.Abs(e.VerticalChange * aspectRatio);
                        isHorizontalDominant = hor >= ver;
                    }

                    // For example, 200×100 dragged 20 to the right with width leading becomes 220
                    // wide and 110 high.
                    if (isHorizontalDominant == true)
                    {
                        // 横方向に強い → 横サイズを基準に高さを調整
                        newHeight = newWidth / aspectRatio;
                    }
                    else
                    {
                        // 縦方向に強い → 高さを基準に横幅を調整
                        newWidth = newHeight * aspectRatio;
                    }
                }
                // 最小サイズ制限（マイナスや 0 を防ぐ）。比率は Shift 中だけ保つ
                if (newWidth < 1)
                {
                    // Clamping to 1 pixel keeps sizes positive; with Shift held the other side
                    // follows the ratio, even if that makes it smaller than 1.
                    newWidth = 1;
                    if (keepRatio) newHeight = newWidth / aspectRatio;
                }
                if (newHeight < 1)
                {
                    newHeight = 1;
                    if (keepRatio) newWidth = newHeight * aspectRatio;
                }

                element.Width = newWidth;
                element.Height = newHeight;

                // 中心基準でサイズが変わるように Canvas 上の位置を再調整
                double offsetX = (newWidth - originalWidth) / 2;
                double offsetY = (newHeight - originalHeight) / 2;
                Canvas.SetLeft(element, Canvas.GetLeft(element) - offsetX);
                Canvas.SetTop(element, Canvas.GetTop(element) - offsetY);
            }
        }

        /// <summary>
        /// With margin 5, the handle's box starts 5 pixels inside the right and bottom edges and
        /// spans HANDLE_SIZE. For example, a 100×50 element gets a handle box of (95,45) with size
        /// 10×10, reaching 5 pixels past each edge.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            //新しいコードでは右下に1個だけ。
            // 余白（内側に少しマージン）
            double margin = 5;

            // ドラッグポイント = 右下のすぐ内側
            bottomRight.Arrange(new Rect(
                this.AdornedElement.RenderSize.Width - margin,
                this.AdornedElement.RenderSize.Height - margin,
                HANDLE_SIZE,
                HANDLE_SIZE
            ));

            return finalSize;
        }

        /// <summary>
        /// Reports the handle as this adorner's only visual child, so WPF renders it and routes
        /// input to it.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get
            {
                return this.visuals.Count;
            }
        }

        protected override System.Windows.Media.Visual GetVisualChild(int index)
        {
            return this.visuals[index];
        }
    }
}
