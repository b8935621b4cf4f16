namespace PDFNET
{
	/// <summary>
	/// One page as the WPF program reads it (pdf2png-page's JSON, makeblankpage's PageInfo, the page lists of
	/// paging and imageonly). WidthPt/HeightPt and the PNG are the unrotated page box; Rotation is the page's
	/// /Rotate (0/90/180/270).
	/// </summary>
	public class PageRawInfo
	{
		public int PageNumber { get; set; }
		public int OriginalPageNumber { get; set; }
		public int Rotation { get; set; }
		public double WidthPt { get; set; }
		public double HeightPt { get; set; }
		public string ImagePath { get; set; }
		public string Error { get; set; }
	}
}
