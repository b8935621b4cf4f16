using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.codec;
using Newtonsoft.Json;

namespace PDFNET
{
	/// <summary>
	/// The commands that build whole documents: merge (into tempDir/edit_temp_d.pdf), paging, 2in1 and
	/// imageonly. Outputs are written to a temporary file and moved into place.
	/// </summary>
	public static class DocumentCommands
	{
		/// <summary>
		/// merge "{file}?{password}" &lt;True|False&gt; &lt;acroformjson&gt;: appends the file's pages (a PDF's
		/// pages, a TIFF's frames, one page for any other image) to tempDir/edit_temp_d.pdf, unencrypted, and
		/// writes the file's form fields to acroformjson and its annotations to tempDir/annotation.json.
		/// </summary>
		public static int Merge(string[] args)
		{
			var (path, password) = Program.SplitPathPassword(Program.Arg(args, 1, "file"));
			string acroformJson = Program.Arg(args, 3, "acroform json");
			if (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
			{
				if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("merge: shortcuts (.lnk) can be resolved on Windows only: " + path);
				path = ShortcutReader.GetShortcutTarget(path);
			}
			if (!File.Exists(path)) throw new FileNotFoundException("merge: file not found: " + path);

			PdfReader.AllowOpenWithFullPermissions = true;
			PdfReader source;
			string ext = Path.GetExtension(path).ToLowerInvariant();
			if (ext == ".pdf") source = new PdfReader(File.ReadAllBytes(path), Encoding.UTF8.GetBytes(password));
			else if (ext == ".tif" || ext == ".tiff")
			{
				var ra = new RandomAccessFileOrArray(File.ReadAllBytes(path));
				var frames = new List<(Image, float, float)>();
				for (int i = 1; i <= TiffImage.GetNumberOfPages(ra); i++) frames.Add(AtImageSize(TiffImage.GetTiffImage(ra, i)));
				source = new PdfReader(ImagePages(frames));
			}
			else source = new PdfReader(ImagePages(new[] { AtImageSize(Image.GetInstance(File.ReadAllBytes(path))) }));

			object fields = new AcroFormWorker().ExtractAcroForm(source);
			var annotations = new List<AnnotationInfo>();
			for (int page = 1; page <= source.NumberOfPages; page++)
			{
				PdfArray annots = source.GetPageN(page).GetAsArray(PdfName.Annots);
				for (int i = 0; annots != null && i < annots.Size; i++)
				{
					PdfDictionary annot = annots.GetAsDict(i);
					if (annot != null) annotations.Add(AnnotationInfo.FromPdfDictionary(page, annot, source));
				}
			}

			string target = Path.Combine(AppPaths.tempDir, "edit_temp_d.pdf");
			var readers = new List<PdfReader>();
			if (File.Exists(target)) readers.Add(new PdfReader(File.ReadAllBytes(target)));
			readers.Add(source);
			Save(target, readers.ToArray());
			Program.WriteJson(acroformJson, fields);
			Program.WriteJson(Path.Combine(AppPaths.tempDir, "annotation.json"), new { annotations });
			return 0;
		}

		/// <summary>
		/// paging &lt;src&gt; &lt;dest&gt; &lt;pagesJson&gt;: dest holds, in the order of the list, page
		/// OriginalPageNumber of src with /Rotate set to Rotation; annotations and form fields stay.
		/// </summary>
		public static int Paging(string[] args)
		{
			string src = Program.Arg(args, 1, "source pdf");
			string dest = Program.Arg(args, 2, "destination pdf");
			var pages = ReadPages(Program.Arg(args, 3, "pages json"));
			var reader = new PdfReader(File.ReadAllBytes(src));
			foreach (var p in pages)
			{
				if (!string.IsNullOrEmpty(p.Error)) throw new InvalidOperationException($"paging: page {p.PageNumber} failed to load: {p.Error}");
				if (p.OriginalPageNumber < 1 || p.OriginalPageNumber > reader.NumberOfPages) throw new ArgumentException($"paging: page {p.OriginalPageNumber} is not in {src}");
			}
			reader.SelectPages(pages.Select(p => p.OriginalPageNumber).ToList());
			SetRotations(reader, pages);
			Save(dest, reader);
			return 0;
		}

		/// <summary>
		/// 2in1 &lt;src&gt; &lt;firstpage&gt; &lt;secondpage&gt; &lt;out&gt;: one landscape page of the first
		/// page's size with both pages side by side, each scaled to fit its half.
		/// </summary>
		public static int TwoInOne(string[] args)
		{
			string src = Program.Arg(args, 1, "source pdf");
			int first = int.Parse(Program.Arg(args, 2, "first page"));
			int second = int.Parse(Program.Arg(args, 3, "second page"));
			string output = Program.Arg(args, 4, "output pdf");
			var reader = new PdfReader(File.ReadAllBytes(src));
			foreach (int n in new[] { first, second })
			{
				if (n < 1 || n > reader.NumberOfPages) throw new ArgumentException($"2in1: page {n} is not in {src}");
			}
			Rectangle size = reader.GetPageSizeWithRotation(first);
			float sheetW = Math.Max(size.Width, size.Height), sheetH = Math.Min(size.Width, size.Height);
			Program.WriteAtomic(output, stream =>
			{
				var doc = new Document(new Rectangle(sheetW, sheetH), 0, 0, 0, 0);
				var writer = PdfWriter.GetInstance(doc, stream);
				doc.Open();
				PlaceUpright(writer, reader, first, 0, sheetW / 2, sheetH);
				PlaceUpright(writer, reader, second, sheetW / 2, sheetW / 2, sheetH);
				doc.Close();
			});
			return 0;
		}

		/// <summary>
		/// imageonly &lt;pagesJson&gt; &lt;out&gt;: one page per entry, WidthPt × HeightPt, covered by its PNG,
		/// /Rotate = Rotation; no text.
		/// </summary>
		public static int ImageOnly(string[] args)
		{
			var pages = ReadPages(Program.Arg(args, 1, "pages json"));
			string output = Program.Arg(args, 2, "output pdf");
			var images = new List<(Image, float, float)>();
			foreach (var p in pages)
			{
				if (!string.IsNullOrEmpty(p.Error) || string.IsNullOrEmpty(p.ImagePath) || !File.Exists(p.ImagePath))
					throw new InvalidOperationException($"imageonly: page {p.PageNumber} has no image {p.ImagePath} {p.Error}");
				images.Add((Image.GetInstance(File.ReadAllBytes(p.ImagePath)), (float)p.WidthPt, (float)p.HeightPt));
			}
			var reader = new PdfReader(ImagePages(images));
			SetRotations(reader, pages);
			Save(output, reader);
			return 0;
		}

		static List<PageRawInfo> ReadPages(string path)
		{
			return JsonConvert.DeserializeObject<List<PageRawInfo>>(File.ReadAllText(path)) ?? new List<PageRawInfo>();
		}

		/// <summary>
		/// An image at its own size: pixels × 72 / DPI, 96 DPI when the file gives none.
		/// </summary>
		static (Image, float, float) AtImageSize(Image img)
		{
			return (img, img.Width * 72f / (img.DpiX > 0 ? img.DpiX : 96), img.Height * 72f / (img.DpiY > 0 ? img.DpiY : 96));
		}

		/// <summary>
		/// A PDF with one page per image, each page of the given size and covered by its image.
		/// </summary>
		static byte[] ImagePages(IEnumerable<(Image Img, float W, float H)> pages)
		{
			var ms = new MemoryStream();
			var doc = new Document();
			var writer = PdfWriter.GetInstance(doc, ms);
			foreach (var (img, w, h) in pages)
			{
				doc.SetPageSize(new Rectangle(w, h));
				if (doc.IsOpen()) doc.NewPage();
				else doc.Open();
				img.ScaleAbsolute(w, h);
				img.SetAbsolutePosition(0, 0);
				writer.DirectContent.AddImage(img);
			}
			doc.Close();
			return ms.ToArray();
		}

		static void SetRotations(PdfReader reader, List<PageRawInfo> pages)
		{
			for (int i = 0; i < pages.Count; i++)
			{
				reader.GetPageN(i + 1).Put(PdfName.Rotate, new PdfNumber((pages[i].Rotation % 360 + 360) % 360));
			}
		}

		/// <summary>
		/// Draws a page upright (its /Rotate applied), scaled to fit and centred in the box at x with width w
		/// and height h.
		/// </summary>
		static void PlaceUpright(PdfWriter writer, PdfReader reader, int page, float x, float w, float h)
		{
			Rectangle box = reader.GetPageSize(page);
			int rotation = reader.GetPageRotation(page);
			float pw = box.Width, ph = box.Height;
			float uw = rotation % 180 == 0 ? pw : ph, uh = rotation % 180 == 0 ? ph : pw;
			float s = Math.Min(w / uw, h / uh);
			float a = 1, b = 0, c = 0, d = 1, e = 0, f = 0;
			if (rotation == 90) { a = 0; b = -1; c = 1; d = 0; f = pw; }
			else if (rotation == 180) { a = -1; d = -1; e = pw; f = ph; }
			else if (rotation == 270) { a = 0; b = 1; c = -1; d = 0; e = ph; }
			e -= a * box.Left + c * box.Bottom;
			f -= b * box.Left + d * box.Bottom;
			writer.DirectContent.AddTemplate(writer.GetImportedPage(reader, page),
				a * s, b * s, c * s, d * s, e * s + x + (w - uw * s) / 2, f * s + (h - uh * s) / 2);
		}

		/// <summary>
		/// Copies the readers' pages, with their annotations and form fields, into one unencrypted PDF at dest.
		/// </summary>
		static void Save(string dest, params PdfReader[] readers)
		{
			Program.WriteAtomic(dest, stream =>
			{
				var copy = new PdfCopyFields(stream);
				foreach (var reader in readers) copy.AddDocument(reader);
				copy.Close();
			});
		}
	}
}
