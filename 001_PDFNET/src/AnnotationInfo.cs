/*
 * Turns one annotation dictionary into a flat AnnotationInfo holding the page passed in, the raw
 * Subtype, the Rect as four floats, and details that depend on the subtype. Links are sorted by
 * their action type, and GoTo targets and Dest arrays become a 1-based page number found by
 * scanning the reader's pages. Text, Stamp and Highlight keep their Contents, and any other
 * subtype is labelled Unknown.
 */
using iTextSharp.text.pdf;
using System;

public class AnnotationInfo
{
	public int Page { get; set; }
	public string AnnotationType { get; set; }
	public AnnotationRect RectObj { get; set; }
	public string LinkType { get; set; }
	public string Target { get; set; }
	public string Contents { get; set; }
	public long? ColorARGB { get; set; }
	public float? Opacity { get; set; }
	public string RawSubtype { get; set; }

	public static AnnotationInfo FromPdfDictionary(int page, PdfDictionary annot, PdfReader reader)
	{
		var info = new AnnotationInfo();
		info.Page = page;

		var subtype = annot.GetAsName(PdfName.Subtype);
		info.RawSubtype = subtype?.ToString();

		var rectArray = annot.GetAsArray(PdfName.Rect);
		if (rectArray != null)
		{
			info.RectObj = new AnnotationRect
			{
				x1 = rectArray.GetAsNumber(0).FloatValue,
				y1 = rectArray.GetAsNumber(1).FloatValue,
				x2 = rectArray.GetAsNumber(2).FloatValue,
				y2 = rectArray.GetAsNumber(3).FloatValue
			};
		}

		// Link & GoTo
		if (PdfName.Link.Equals(subtype))
		{
			info.AnnotationType = "Link";
			var action = annot.GetAsDict(PdfName.A);
			if (action != null)
			{
				var actionType = action.GetAsName(PdfName.S);
				if (PdfName.Uri.Equals(actionType))
				{
					info.LinkType = "URI";
					info.Target = action.GetAsString(PdfName.Uri)?.ToString();
				}
				else if (PdfName.Goto.Equals(actionType))
				{
					info.LinkType = "Page";
					PdfObject d = action.Get(PdfName.D);
					// Only an explicit destination array whose first item is a page reference is
					// resolved. Any other form of D leaves Target null, so the Dest check below
					// still runs.
					if (d is PdfArray arr && arr.GetAsIndirectObject(0) is PdfIndirectReference pageRef)
					{
						int target = GetPageNumberFromRef(pageRef, reader);
						info.Target = target.ToString();
					}
				}
				else if (PdfName.Launch.Equals(actionType))
				{
					info.LinkType = "File";
					info.Target = action.GetAsString(PdfName.F)?.ToString();
				}
				else if (PdfName.Javascript.Equals(actionType))
				{
					info.LinkType = "JS";
					info.Target = action.GetAsString(PdfName.Js)?.ToString();
				}
			}
			// Reached for links with no action, or whose action gave no target; this checks the
			// annotation's own Dest array instead.
			if (info.Target == null)
			{
				PdfObject destObj = annot.Get(PdfName.Dest);
				if (destObj is PdfArray arr && arr.GetAsIndirectObject(0) is PdfIndirectReference pageRef)
				{
					int target = GetPageNumberFromRef(pageRef, reader);
					info.AnnotationType = "Link";
					info.LinkType = "Page";
					info.Target = target.ToString();
				}
			}
		}
		else if (PdfName.Text.Equals(subtype))
		{
			info.AnnotationType = "Text";
			info.Contents = annot.GetAsString(PdfName.Contents)?.ToUnicodeString();
		}
		else if (PdfName.Stamp.Equals(subtype))
		{
			info.AnnotationType = "Stamp";
			info.Contents = annot.GetAsString(PdfName.Contents)?.ToUnicodeString();
		}
		else if (PdfName.Highlight.Equals(subtype))
		{
			info.AnnotationType = "Highlight";
			info.Contents = annot.GetAsString(PdfName.Contents)?.ToUnicodeString();
		}
		else
		{
			// RawSubtype still records the real subtype name for these.
			info.AnnotationType = "Unknown";
		}

		return info;
	}

	static int GetPageNumberFromRef(PdfIndirectReference pageRef, PdfReader reader)
	{
		// Matches on object number alone, scanning pages 1 to NumberOfPages. A reference that
		// matches no page gives -1, which is stored as the target "-1".
		for (int i = 1; i <= reader.NumberOfPages; i++)
		{
			var refObj = reader.GetPageOrigRef(i);
			if (refObj.Number == pageRef.Number)
				return i;
		}
		return -1;
	}

	public class AnnotationRect
	{
		public float x1 { get; set; }
		public float y1 { get; set; }
		public float x2 { get; set; }
		public float y2 { get; set; }
	}
}
