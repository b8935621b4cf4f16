/*
 * Records each text chunk with its baseline start point and the innermost open marked-content tag
 * from TagStack, which BDC/EMC handlers update; the tag is null outside any tag. Angle is always
 * 0.
 */
using iTextSharp.text.pdf.parser;
using System.Collections.Generic;

public class TaggedTextExtractionStrategy : IRenderListener
{
	public Stack<string> TagStack { get; } = new Stack<string>();
	public List<PdfTextItem> Items { get; } = new List<PdfTextItem>();

	public void RenderText(TextRenderInfo renderInfo)
	{
		var baseline = renderInfo.GetBaseline().GetStartPoint();
		Items.Add(new PdfTextItem
		{
			Text = renderInfo.GetText(),
			X = baseline[0],
			Y = baseline[1],
			Angle = 0f,
			Tag = TagStack.Count > 0 ? TagStack.Peek() : null
		});
	}

	public void BeginTextBlock() { }
	public void EndTextBlock() { }
	public void RenderImage(ImageRenderInfo renderInfo) { }
}
