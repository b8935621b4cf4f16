using System;
using System.Runtime.InteropServices;

namespace PDFNET
{
	/// <summary>
	/// P/Invoke declarations for PDFium (pdfium.dll / libpdfium.so from the bblanchon.PDFium packages, found
	/// beside the worker through its deps.json). Handles from LoadMemDocument, LoadPage and Bitmap_Create have
	/// matching Close and Destroy calls.
	/// </summary>
	internal static class Pdfium
	{
		/// <summary>
		/// The name has no extension; the runtime resolves it to pdfium.dll or libpdfium.so.
		/// </summary>
		const string DLL = "pdfium";

		/// <summary>
		/// This is the FPDF_GetLastError code for a wrong or missing password.
		/// </summary>
		public const uint FPDF_ERR_PASSWORD = 4;
		/// <summary>
		/// With this flag, page annotations are rendered along with the page content.
		/// </summary>
		public const int FPDF_ANNOT = 0x01;

		[DllImport(DLL)]
		public static extern void FPDF_InitLibrary();

		[DllImport(DLL)]
		public static extern IntPtr FPDF_LoadMemDocument(IntPtr data_buf, int size, [MarshalAs(UnmanagedType.LPUTF8Str)] string password);

		[DllImport(DLL)]
		public static extern uint FPDF_GetLastError();

		[DllImport(DLL)]
		public static extern int FPDF_GetPageCount(IntPtr document);

		[DllImport(DLL)]
		public static extern IntPtr FPDF_LoadPage(IntPtr document, int page_index);

		[DllImport(DLL)]
		public static extern double FPDF_GetPageWidth(IntPtr page);

		[DllImport(DLL)]
		public static extern double FPDF_GetPageHeight(IntPtr page);

		[DllImport(DLL)]
		public static extern int FPDFPage_GetRotation(IntPtr page);

		/// <summary>
		/// With alpha 0 the bitmap has no alpha channel but still uses 4 bytes per pixel.
		/// </summary>
		[DllImport(DLL)]
		public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);

		[DllImport(DLL)]
		public static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

		[DllImport(DLL)]
		public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);

		[DllImport(DLL)]
		public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

		/// <summary>
		/// The stride can be larger than width × 4, so it is passed on rather than computed.
		/// </summary>
		[DllImport(DLL)]
		public static extern int FPDFBitmap_GetStride(IntPtr bitmap);

		[DllImport(DLL)]
		public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

		[DllImport(DLL)]
		public static extern void FPDF_ClosePage(IntPtr page);

		[DllImport(DLL)]
		public static extern void FPDF_CloseDocument(IntPtr document);
	}
}
