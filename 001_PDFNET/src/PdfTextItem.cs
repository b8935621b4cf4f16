/// <summary>
/// One text run of a page as gettagtext writes it: the page it stands on (1-based), its text, the start
/// of its baseline in PDF user space (points, origin bottom-left), its angle and the innermost
/// marked-content tag around it, or null outside any tag.
/// </summary>
public class PdfTextItem
{
	public int Page { get; set; }
	public string Text { get; set; }
	public float X { get; set; }
	public float Y { get; set; }
	public float Angle { get; set; }
	public string Tag { get; set; }
}
