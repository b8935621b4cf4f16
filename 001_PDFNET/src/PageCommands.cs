using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using SkiaSharp;

namespace PDFNET
{
	/// <summary>
	/// pdf2png-init, pdf2png-page and makeblankpage: page count, page PNGs at 150 DPI in the unrotated page
	/// box, and blank pages appended to edit_temp_d.pdf.
	/// </summary>
	public static class PageCommands
	{
		/// <summary>
		/// Points are 1/72 inch, so a page side of p points becomes p × 150 / 72 pixels. An A4
		/// width of 595 pt gives 1240 px and its height of 842 pt gives 1754 px.
		/// </summary>
		const int Dpi = 150;

		// Width × height in points; B4/B5 are the JIS sizes.
		static readonly Dictionary<string, float[]> PaperSizes = new Dictionary<string, float[]>(StringComparer.OrdinalIgnoreCase)
		{
			{ "A3", new float[] { 842, 1191 } },
			{ "A4", new float[] { 595, 842 } },
			{ "A5", new float[] { 420, 595 } },
			{ "B4", new float[] { 729, 1032 } },
			{ "B5", new float[] { 516, 729 } },
			{ "Letter", new float[] { 612, 792 } },
			{ "Legal", new float[] { 612, 1008 } },
		};

		/// <summary>
		/// This is set after the first FPDF_InitLibrary call, so the library is initialised only
		/// once per process.
		/// </summary>
		static bool pdfiumReady;

		public static int Init(string[] args)
		{
			var (pdf, password) = Program.SplitPathPassword(Program.Arg(args, 1, "pdf"));
			string jsonPath = Program.Arg(args, 2, "json");
			int count = WithDocument(pdf, password, Pdfium.FPDF_GetPageCount);
			Program.WriteJson(jsonPath, new { PageCount = count });
			return 0;
		}

		public static int Page(string[] args)
		{
			var (pdf, password) = Program.SplitPathPassword(Program.Arg(args, 1, "pdf"));
			// The index is 1-based, and int.Parse throws when the argument is not a number.
			int pageIndex = int.Parse(Program.Arg(args, 2, "pageIndex"));
			string jsonPath = Program.Arg(args, 3, "json");
			PageRawInfo info = RenderPage(pdf, password, pageIndex);
			Program.WriteJson(jsonPath, info);
			return 0;
		}

		public static int MakeBlankPage(string[] args)
		{
			// A missing or unknown paper name falls back to A4, and the lookup ignores case.
			string name = args.Length > 1 ? args[1].Trim() : "";
			if (!PaperSizes.TryGetValue(name, out float[] size)) size = PaperSizes["A4"];
			string pdf = Path.Combine(AppPaths.tempDir, "edit_temp_d.pdf");
			int pageNumber = AppendBlankPage(pdf, size[0], size[1]);
			// This file is written by this program with no password, so an empty one is passed.
			PageRawInfo info = RenderPage(pdf, "", pageNumber);
			// Unlike Init and Page, the result goes to standard output as {"PageInfo":[info]}
			// rather than to a JSON file.
			Console.Out.Write(JsonConvert.SerializeObject(new { PageInfo = new[] { info } }));
			return 0;
		}

		/// <summary>
		/// Appends a blank page of width × height points to pdf (created when absent); returns its page number.
		/// </summary>
		static int AppendBlankPage(string pdf, float width, float height)
		{
			// The value stays 1 when the file is new, because the new document holds only the one
			// blank page.
			int pageNumber = 1;
			Program.WriteAtomic(pdf, output =>
			{
				if (File.Exists(pdf))
				{
					// The existing file is read into memory through ReadShared rather than opened
					// by path, while output goes through WriteAtomic to the same path.
					var reader = new PdfReader(ReadShared(pdf));
					// Inserting at count + 1 appends the page, so a 3-page file gets page 4.
					pageNumber = reader.NumberOfPages + 1;
					var stamper = new PdfStamper(reader, output);
					stamper.InsertPage(pageNumber, new Rectangle(width, height));
					// The stamper is closed before the reader it reads from.
					stamper.Close();
					reader.Close();
				}
				else
				{
					var document = new Document(new Rectangle(width, height));
					var writer = PdfWriter.GetInstance(document, output);
					document.Open();
					// Without this flag, iTextSharp writes no page for a document with no content
					// and fails on Close.
					writer.PageEmpty = false;
					document.Close();
				}
			});
			return pageNumber;
		}

		/// <summary>
		/// Renders page pageIndex (1-based) without its /Rotate to a PNG in tempDir; sizes are the unrotated box.
		/// </summary>
		static PageRawInfo RenderPage(string pdf, string password, int pageIndex)
		{
			return WithDocument(pdf, password, document =>
			{
				// PDFium takes a 0-based index.
				IntPtr page = Pdfium.FPDF_LoadPage(document, pageIndex - 1);
				if (page == IntPtr.Zero)
					throw new ArgumentException("page " + pageIndex + " not found in " + pdf + " (" + Pdfium.FPDF_GetPageCount(document) + " pages)");
				try
				{
					// This brings any /Rotate value into 0..3 quarter turns, including negative
					// ones, so -1 becomes 3.
					int rotate = ((Pdfium.FPDFPage_GetRotation(page) % 4) + 4) % 4;
					double width = Pdfium.FPDF_GetPageWidth(page), height = Pdfium.FPDF_GetPageHeight(page);
					// For 90° and 270° the reported sides are swapped back to the unrotated box.
					if (rotate % 2 == 1) (width, height) = (height, width);
					// Max(1, …) stops a zero-sized or tiny page from asking for a 0-pixel bitmap.
					int pixelWidth = Math.Max(1, (int)Math.Round(width * Dpi / 72));
					int pixelHeight = Math.Max(1, (int)Math.Round(height * Dpi / 72));
					// An 8-hex-digit random suffix gives each render of the same page its own
					// file.
					string png = Path.Combine(AppPaths.tempDir, Path.GetFileNameWithoutExtension(pdf) + "_" + pageIndex + "_"
						+ Guid.NewGuid().ToString("N").Substring(0, 8) + ".png");
					// Alpha 0 makes a 4-byte-per-pixel BGRx bitmap, which matches the opaque
					// Bgra8888 info below.
					IntPtr bitmap = Pdfium.FPDFBitmap_Create(pixelWidth, pixelHeight, 0);
					try
					{
						// The bitmap is filled with opaque white first, so any area the page
						// leaves unpainted comes out white.
						Pdfium.FPDFBitmap_FillRect(bitmap, 0, 0, pixelWidth, pixelHeight, 0xFFFFFFFF);
						// The rotate argument turns the shown (rotated) page back to its unrotated box.
						Pdfium.FPDF_RenderPageBitmap(bitmap, page, 0, 0, pixelWidth, pixelHeight, (4 - rotate) % 4, Pdfium.FPDF_ANNOT);
						var imageInfo = new SKImageInfo(pixelWidth, pixelHeight, SKColorType.Bgra8888, SKAlphaType.Opaque);
						// Encoding and the write both finish inside this try, before finally
						// destroys the bitmap whose buffer they read.
						using (var image = SKImage.FromPixels(imageInfo, Pdfium.FPDFBitmap_GetBuffer(bitmap), Pdfium.FPDFBitmap_GetStride(bitmap)))
						using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
							Program.WriteAtomic(png, stream => data.SaveTo(stream));
					}
					finally
					{
						Pdfium.FPDFBitmap_Destroy(bitmap);
					}
					// Rotation is given in degrees, so 3 quarter turns becomes 270. Both page
					// numbers start as the requested index.
					return new PageRawInfo
					{
						PageNumber = pageIndex,
						OriginalPageNumber = pageIndex,
						Rotation = rotate * 90,
						WidthPt = width,
						HeightPt = height,
						ImagePath = Path.GetFullPath(png),
						Error = null
					};
				}
				finally
				{
					Pdfium.FPDF_ClosePage(page);
				}
			});
		}

		/// <summary>
		/// Opens pdf in PDFium from memory (so writers may replace the file meanwhile) and runs use on it.
		/// </summary>
		static T WithDocument<T>(string pdf, string password, Func<IntPtr, T> use)
		{
			if (!pdfiumReady)
			{
				Pdfium.FPDF_InitLibrary();
				pdfiumReady = true;
			}
			byte[] bytes = ReadShared(pdf);
			// The array is pinned so the GC cannot move it while PDFium holds its address. It is
			// freed only after the document is closed.
			GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			try
			{
				IntPtr document = Pdfium.FPDF_LoadMemDocument(pin.AddrOfPinnedObject(), bytes.Length, password);
				if (document == IntPtr.Zero)
				{
					uint error = Pdfium.FPDF_GetLastError();
					// A wrong or missing password raises its own exception type, so it can be told
					// apart from a damaged file.
					if (error == Pdfium.FPDF_ERR_PASSWORD)
						throw new PasswordException(pdf);
					throw new InvalidDataException("cannot open " + pdf + " (PDFium error " + error + ")");
				}
				try
				{
					return use(document);
				}
				finally
				{
					Pdfium.FPDF_CloseDocument(document);
				}
			}
			finally
			{
				pin.Free();
			}
		}

		static byte[] ReadShared(string path)
		{
			// Sharing ReadWrite and Delete lets other processes write, replace or delete the file
			// while it is being read.
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (var memory = new MemoryStream())
			{
				stream.CopyTo(memory);
				return memory.ToArray();
			}
		}
	}
}
