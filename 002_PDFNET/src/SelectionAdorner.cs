/*
 * Paints a selection marker over the adorned element, and the marker depends on the element's
 * type. A Line gets red endpoint dots joined by a red line. A Path gets a red rectangle around its
 * geometry. Any other element gets a translucent blue fill with a red border. Hit testing is
 * turned off, so clicks pass through to the element underneath.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PDFNET
{
	/// <summary>
	/// 選択表示用のAdorner
	/// </summary>
	public class SelectionAdorner : Adorner
	{
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="adornedElement">描画対象要素</param>
		public SelectionAdorner(UIElement adornedElement) : base(adornedElement)
		{
			IsHitTestVisible = false;
			this.GotFocus += (s, e) =>
			{
			};
		}

		/// <summary>
		/// 描画処理のオーバーライド
		/// </summary>
		/// <param name="dc">描画コンテキスト</param>
		protected override void OnRender(DrawingContext dc)
		{
			DoRenderLogic(dc);
		}
		private void DrawLineSelection(DrawingContext dc, Line line)
		{
			var pt1 = new Point(line.X1, line.Y1);
			var pt2 = new Point(line.X2, line.Y2);

			// Each endpoint handle is a filled dot with a radius of 5 pixels, placed in the line's
			// own coordinates.
			dc.DrawEllipse(Brushes.Red, null, pt1, 5, 5);
			dc.DrawEllipse(Brushes.Red, null, pt2, 5, 5);
			dc.DrawLine(new Pen(Brushes.Red, 2), pt1, pt2);
		}
		/// <summary>
		/// 選択表示の描画処理
		/// </summary>
		/// <param name="dc">描画コンテキスト</param>
		public void DoRenderLogic(DrawingContext? dc = null)
		{
			UIElement element = AdornedElement;

			if (element is Line line)
			{
				DrawLineSelection(dc, line);
				return;
			}
			else if (element is Path path)
			{
				// Only the geometry's bounds are outlined, not the element's whole RenderSize, so
				// the box follows the drawn shape.
				Rect bounds = path.Data.Bounds;
				Rect transformedBounds = path.TransformToAncestor(AdornedElement).TransformBounds(bounds);
				// 外周の赤
				dc.DrawRectangle(null, new Pen(Brushes.Red, 2), transformedBounds);
				return;
			}
			// Other elements are covered from (0,0) to their RenderSize. The fill alpha of 80 out
			// of 255 keeps the element visible through the blue.
			Rect adornedElementBounds = new Rect(new Point(0, 0), AdornedElement.RenderSize);
			//外周の塗潰
			if (dc != null)
				dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(80, 0, 0, 255)), // 半透明の青で塗り
				  null,
				  adornedElementBounds
				  );
			//外周枠の赤
			if (dc != null)
				dc.DrawRectangle(null,
					new Pen(Brushes.Red, 2),
					adornedElementBounds
			    );
		}
	}
}
