// Stand-in for iText 5's iTextSharp.text.pdf.parser namespace, written for this project: the listener
// and operator contracts and what the processor hands to them (text with its baseline start).
using System.Collections.Generic;

namespace iTextSharp.text.pdf.parser
{
	/// <summary>
	/// An operator that PdfContentStreamProcessor hands to its caller; operands end with the operator.
	/// </summary>
	public interface IContentOperator
	{
		void Invoke(PdfContentStreamProcessor processor, PdfLiteral oper, List<PdfObject> operands);
	}

	/// <summary>
	/// Receives the text blocks and text runs of a content stream.
	/// </summary>
	public interface IRenderListener
	{
		void BeginTextBlock();
		void RenderText(TextRenderInfo renderInfo);
		void EndTextBlock();
		void RenderImage(ImageRenderInfo renderInfo);
	}

	/// <summary>
	/// The text of one text-showing operator and the start of its baseline in user space.
	/// </summary>
	public class TextRenderInfo
	{
		private readonly string text;
		private readonly LineSegment baseline;

		internal TextRenderInfo(string text, Vector start)
		{
			this.text = text;
			baseline = new LineSegment(start);
		}

		public string GetText() => text;
		public LineSegment GetBaseline() => baseline;
	}

	/// <summary>
	/// An image painted by the content stream. This stand-in reports no images.
	/// </summary>
	public class ImageRenderInfo
	{
	}

	/// <summary>
	/// A baseline, known by its start point.
	/// </summary>
	public class LineSegment
	{
		private readonly Vector start;

		internal LineSegment(Vector start)
		{
			this.start = start;
		}

		public Vector GetStartPoint() => start;
	}

	/// <summary>
	/// A point in user space; [0] is x, [1] is y.
	/// </summary>
	public class Vector
	{
		private readonly float[] values;

		internal Vector(float x, float y)
		{
			values = new[] { x, y };
		}

		public float this[int index] => values[index];
	}
}
