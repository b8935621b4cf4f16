using System.IO;

namespace PDFNET
{
	public static class AppPaths
	{
		// Use OS temp directory — always writable, no permission issues
		public static readonly string tempDir = Path.Combine(Path.GetTempPath(), "pdfnet");
		public static readonly string tempStampPath = Path.Combine(Path.GetTempPath(), "pdfnet_stamps");
		/// <summary>
		/// Not readonly, so callers can redirect the temporary file.
		/// </summary>
		public static string tempPdfPath = Path.Combine(tempDir, "edit_temp.pdf");
	}
}
