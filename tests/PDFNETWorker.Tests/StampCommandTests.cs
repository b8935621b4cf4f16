/*
 * Exercises the worker's stamp command, which draws the rows of a DataSet1 (stamp images, text,
 * shapes and links) onto a PDF and can encrypt the result, then measures the output with PdfPig
 * and inspects its objects with iTextSharp. Inputs are blank W × H pages from MakePdf, and Stamp
 * hands the rows over as an XML file carrying its schema. Positions are fractions of the page
 * measured from the top left, so a row centred at top t lies at PDF y = (1 − t) × H. Absolute
 * sizes are in 1/96 inch and become points at × 0.75, so 200 × 20 becomes 150 × 15.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PDFNET;
using SkiaSharp;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using PdfDocument = UglyToad.PdfPig.PdfDocument;

namespace PDFNETWorker.Tests
{
	public class StampCommandTests
	{
		/// <summary>
		/// A4 in points; every expected position below is a fraction of these.
		/// </summary>
		private const float W = 595f, H = 842f;

		// A PDF of blank W×H pages.
		private static string MakePdf(string dir, int pages)
		{
			string path = Path.Combine(dir, "in.pdf");
			using (var stream = new FileStream(path, FileMode.Create))
			{
				var document = new Document(new iTextSharp.text.Rectangle(W, H));
				var writer = PdfWriter.GetInstance(document, stream);
				document.Open();
				for (int i = 0; i < pages; i++)
				{
					if (i > 0) document.NewPage();
					// Marks each page as used so iText keeps it even though nothing is drawn on
					// it.
					writer.PageEmpty = false;
				}
				document.Close();
			}
			return path;
		}

		// Runs stamp as RunEmbedStamp does: the DataSet written with its schema to a random file.
		private static (int Code, string Err, string Output) Stamp(string dir, string pdf, DataSet1 ds, string encryptNo = "")
		{
			// The random file name keeps each call's XML apart; the output always goes to out.pdf
			// in dir.
			string xml = Path.Combine(dir, Path.GetRandomFileName());
			ds.WriteXml(xml, XmlWriteMode.WriteSchema);
			string output = Path.Combine(dir, "out.pdf");
			// Returned as (code, stderr, output), reordering Worker.Run's (code, stdout, stderr)
			// and dropping stdout.
			var (code, _, stderr) = Worker.Run("stamp", pdf, output, xml, encryptNo);
			return (code, stderr, output);
		}

		private static DataSet1.DataTableTextPlacementRow AddText(DataSet1 ds, short page, string text, float left, float top)
		{
			var row = ds.DataTableTextPlacement.NewDataTableTextPlacementRow();
			row.ID = Guid.NewGuid().ToString();
			row.Page = page;
			row.Text = text;
			row.Font = "Meiryo";
			row.Left = left;
			row.Top = top;
			row.Size = 12;
			// Opaque black: alpha byte FF, then red, green and blue all 00.
			row.ColorARGB = unchecked((int)0xFF000000);
			// 200 × 20 in 1/96 inch, a 150 × 15 point box.
			row.Width = 200;
			row.Height = 20;
			ds.DataTableTextPlacement.Rows.Add(row);
			return row;
		}

		[Fact]
		public void StampImageIsPlacedWithItsMasterOpacityAndKeyColour()
		{
			string dir = Worker.NewFolder();
			string png = Path.Combine(dir, "stamp.png");
			using (var bitmap = new SKBitmap(40, 20))
			{
				bitmap.Erase(SKColors.White);
				using (var canvas = new SKCanvas(bitmap)) canvas.DrawRect(0, 0, 20, 20, new SKPaint { Color = SKColors.Red });
				using var file = File.Create(png);
				bitmap.Encode(file, SKEncodedImageFormat.Png, 100);
			}
			var ds = new DataSet1();
			// Master row: a 100 × 50 point size, opacity 80 (written out as ca 0.8) and white as
			// the key colour.
			ds.DataTableStamp.Rows.Add(png, (short)100, (short)50, (short)0, (short)0, 80L, 0xFFFFFFL, true);
			// Page 1 sized by fractions; page 2 by the master's size in points.
			ds.DataTableStampPlacement.Rows.Add("a", png, (short)1, 0.25f, 0.5f, (short)0, 0, 0.2, 0.1);
			// The first float is the top fraction and the second the left one: row a at 0.25, 0.5
			// is expected centred at (0.5 W, 0.75 H), and row b at 0.75, 0.25 at (0.25 W, 0.25 H).
			ds.DataTableStampPlacement.Rows.Add("b", png, (short)2, 0.75f, 0.25f, (short)0, 0, 0.0, 0.0);

			var (code, stderr, output) = Stamp(dir, MakePdf(dir, 2), ds);

			Assert.True(code == 0, stderr);
			using (var document = PdfDocument.Open(output))
			{
				var first = document.GetPage(1).GetImages().Single().BoundingBox;
				Near(new[] { 0.5 * W, 0.75 * H, 0.2 * W, 0.1 * H }, first.Centroid.X, first.Centroid.Y, first.Width, first.Height);
				var second = document.GetPage(2).GetImages().Single().BoundingBox;
				Near(new[] { 0.25 * W, 0.25 * H, 100, 50 }, second.Centroid.X, second.Centroid.Y, second.Width, second.Height);
			}
			var reader = new PdfReader(output);
			var resources = reader.GetPageN(1).GetAsDict(PdfName.Resources);
			var xobjects = resources.GetAsDict(PdfName.Xobject);
			// Exactly one XObject on page 1 has an SMask: the stamp image's alpha.
			var mask = xobjects.Keys.Select(k => ((PdfDictionary)PdfReader.GetPdfObject(xobjects.Get(k))).Get(PdfName.Smask)).Single(m => m != null);
			// The white half is transparent through the soft mask, the red half opaque.
			byte[] alpha = PdfReader.GetStreamBytes((PrStream)PdfReader.GetPdfObject(mask));
			// Mask bytes run row by row, one per pixel: byte 0 is the red left edge and byte 39
			// the white right end of the first row.
			Assert.Equal((255, 0), (alpha[0], alpha[39]));
			var state = resources.GetAsDict(PdfName.Extgstate);
			// The page's single graphics state holds the 0.8 fill opacity, checked to three
			// decimals.
			Assert.Equal(0.8f, ((PdfDictionary)PdfReader.GetPdfObject(state.Get(state.Keys.Single()))).GetAsNumber(new PdfName("ca")).FloatValue, 3);
			reader.Close();
		}

		[Fact]
		public void TextRowsAreWrittenWithTheirLinkTagRotationAndHiddenOcrText()
		{
			string dir = Worker.NewFolder();
			var ds = new DataSet1();
			var invoice = AddText(ds, 1, "請求番号 A-1", 0.3f, 0.1f);
			invoice.URL = "https://example.com/a";
			// FieldName becomes the tag under which gettagtext reports this row's text, checked at
			// the end.
			invoice.FieldName = "invoice_no";
			// Clockwise on screen: the text runs down the page.
			AddText(ds, 1, "Down", 0.8f, 0.5f).Rotation = 90;
			var ocr = AddText(ds, 1, "hidden words", 0.5f, 0.8f);
			ocr.FieldName = "hidetext_ocr_1";
			ocr.ColorARGB = 0;
			// For this row the width is a page fraction, 0.3 × W, so the text starts at 0.5 − 0.15
			// = 0.35 of the width.
			ocr.Width = 0.3;
			ocr.Height = 0.02;

			var (code, stderr, output) = Stamp(dir, MakePdf(dir, 1), ds);

			Assert.True(code == 0, stderr);
			using (var document = PdfDocument.Open(output))
			{
				var page = document.GetPage(1);
				var letters = page.Letters;
				Assert.Contains("請求番号 A-1", page.Text);
				var link = page.GetHyperlinks().Single();
				Assert.Equal("https://example.com/a", link.Uri);
				// The link covers the 200×20 (1/96 inch) box around the row's centre.
				Near(new[] { 0.3 * W, 0.9 * H, 150, 15 }, link.Bounds.Centroid.X, link.Bounds.Centroid.Y, link.Bounds.Width, link.Bounds.Height);
				var down = letters.Where(l => l.TextOrientation != UglyToad.PdfPig.Content.TextOrientation.Horizontal).ToList();
				Assert.Equal("Down", string.Concat(down.Select(l => l.Value)));
				// Baselines fall from the first letter to the last, so the text runs downward.
				Assert.True(down.Last().StartBaseLine.Y < down.First().StartBaseLine.Y - 10);
				Assert.InRange(down.Average(l => l.StartBaseLine.X), 0.8 * W - 15, 0.8 * W + 15);
				// Only letters drawn in render mode Neither (invisible) count here, so the visible
				// rows add nothing.
				var hidden = letters.Where(l => l.RenderingMode == UglyToad.PdfPig.Core.TextRenderingMode.Neither).ToList();
				Assert.Equal("hiddenwords", string.Concat(hidden.Select(l => l.Value)).Replace(" ", ""));
				Assert.InRange(hidden.First().StartBaseLine.X, 0.35 * W - 1, 0.35 * W + 1);
			}
			string tags = Path.Combine(dir, "tags.json");
			// gettagtext reads the tagged text back from the stamped file; the pieces under one
			// tag are joined before comparing.
			Assert.Equal(0, Worker.Run("gettagtext", output, tags).Code);
			var items = JArray.Parse(File.ReadAllText(tags));
			Assert.Equal("請求番号 A-1", string.Concat(items.Where(i => (string)i["Tag"] == "invoice_no").Select(i => (string)i["Text"])));
		}

		[Fact]
		public void LinkOnARotatedPageStandsOverItsRow()
		{
			string dir = Worker.NewFolder();
			string pdf = Path.Combine(dir, "rotated.pdf");
			var source = new PdfReader(MakePdf(dir, 1));
			// /Rotate 90 is set directly on the page dictionary, and the stamper writes it out.
			source.GetPageN(1).Put(PdfName.Rotate, new PdfNumber(90));
			using (var stream = new FileStream(pdf, FileMode.Create)) new PdfStamper(source, stream).Close();
			var ds = new DataSet1();
			AddText(ds, 1, "link", 0.3f, 0.1f).URL = "https://example.com/r";

			var (code, stderr, output) = Stamp(dir, pdf, ds);

			Assert.True(code == 0, stderr);
			var reader = new PdfReader(output);
			// GetNormalizedRectangle orders the corners so Left < Right and Bottom < Top, whatever
			// order /Rect uses.
			var rect = PdfReader.GetNormalizedRectangle(reader.GetPageN(1).GetAsArray(PdfName.Annots).GetAsDict(0).GetAsArray(PdfName.Rect));
			reader.Close();
			// The row's centre, in the unrotated space that the row is drawn in.
			Assert.InRange(0.3 * W, rect.Left, rect.Right);
			Assert.InRange(0.9 * H, rect.Bottom, rect.Top);
		}

		[Fact]
		public void RectangleLinksToItsPageAndLineEndsInAnArrow()
		{
			string dir = Worker.NewFolder();
			var ds = new DataSet1();
			var rect = ds.DataTableRectPlacement;
			// ID, ShapeType, Left, Top, Style, Page, URL, Size, ColorARGB, Width, Height
			rect.Rows.Add("r", "Rect", 0.5f, 0.5f, (short)2, (short)1, "2", 0.5, unchecked((int)0xFFFF0000), 0.2, 0.1);
			// Line: from (0.1, 0.9) to (0.5, 0.9) as fractions, so the Width and Height columns
			// act as the end point here, and the URL column carries the arrow style.
			rect.Rows.Add("l", "Line", 0.1f, 0.9f, (short)2, (short)1, "StartArrow:None,EndArrow:ClosedArrow", 1.0, unchecked((int)0xFF0000FF), 0.5, 0.9);
			// PolyLine with colour 0: for the Single lookups below to pass, it must add no
			// stroked-only path.
			rect.Rows.Add("p", "PolyLine", 0.1f, 0.1f, (short)2, (short)1, "", 1.0, 0, 0.2, 0.2);

			var (code, stderr, output) = Stamp(dir, MakePdf(dir, 2), ds);

			Assert.True(code == 0, stderr);
			using (var document = PdfDocument.Open(output))
			{
				var paths = document.GetPage(1).Paths;
				// Requiring fill, stroke and a width over 50 pt tells the rectangle apart from the
				// arrow head, which is also filled.
				var box = paths.Single(p => p.IsFilled && p.IsStroked && p.GetBoundingRectangle().Value.Width > 50).GetBoundingRectangle().Value;
				// The 2 pt stroke lies inside the 0.2×0.1 page box.
				Near(new[] { 0.5 * W, 0.5 * H, 0.2 * W - 2, 0.1 * H - 2 }, box.Centroid.X, box.Centroid.Y, box.Width, box.Height);
				var line = paths.Single(p => p.IsStroked && !p.IsFilled).GetBoundingRectangle().Value;
				// Arrow 8 pt long, its tip 2 pt back from the end; the line stops 5 pt short of the end.
				var arrow = paths.Single(p => p.IsFilled && p.GetBoundingRectangle().Value.Width < 20).GetBoundingRectangle().Value;
				Near(new[] { 0.1 * W, 0.5 * W - 5 }, line.Left, line.Right);
				Near(new[] { 0.5 * W - 10, 0.5 * W - 2, 0.1 * H }, arrow.Left, arrow.Right, arrow.Centroid.Y);
			}
			var reader = new PdfReader(output);
			var annotation = reader.GetPageN(1).GetAsArray(PdfName.Annots).GetAsDict(0);
			var action = annotation.GetAsDict(PdfName.A);
			Assert.Equal(PdfName.Goto, action.GetAsName(PdfName.S));
			// D's first element is the target page's object, compared by object number with page
			// 2.
			Assert.Equal(reader.GetPageOrigRef(2).Number, action.GetAsArray(PdfName.D).GetAsIndirectObject(0).Number);
			reader.Close();
		}

		[Fact]
		public void FreeEditionWatermarkIsVisibleOnEveryPage()
		{
			string dir = Worker.NewFolder();
			var ds = new DataSet1();
			// As savePagesToPDF adds them while unlicensed.
			for (int i = 0; i < 3; i++)
			{
				var row = ds.DataTableTextPlacement.NewDataTableTextPlacementRow();
				row.ID = $"watermark_{i + 1}";
				row.Left = 0.4f;
				row.Top = 0.98f;
				row.Style = 0;
				row.Page = (short)(i + 1);
				row.URL = "https://vendor.example/pdfnet";
				row.Text = "Generated with PDFNET Free Edition";
				row.Font = "Meiryo";
				row.Size = 10.0;
				// The alpha byte is 0, yet the letters are filled in 0xCC / 255 = 0.8 grey, so a
				// zero alpha alone does not hide text.
				row.ColorARGB = 0xCCCCCC;
				row.Width = 250.0;
				row.Height = 20.0;
				row.Rotation = 0;
				row.zindex = 0;
				ds.DataTableTextPlacement.Rows.Add(row);
			}

			var (code, stderr, output) = Stamp(dir, MakePdf(dir, 3), ds);

			Assert.True(code == 0, stderr);
			using var document = PdfDocument.Open(output);
			Assert.Equal(3, document.NumberOfPages);
			foreach (var page in document.GetPages())
			{
				Assert.Contains("Generated with PDFNET Free Edition", page.Text);
				var first = page.Letters.First();
				Assert.Equal(UglyToad.PdfPig.Core.TextRenderingMode.Fill, first.RenderingMode);
				var (r, g, b) = first.FillColor.ToRGBValues();
				Near(new[] { 0.8, 0.8, 0.8 }, r, g, b);
				// Left edge of the 187.5 pt box centred at 0.4 of the width, near the bottom.
				Assert.Equal(0.4 * W - 93.75, first.StartBaseLine.X, 1);
				// Top 0.98 puts the row centre at 0.02 × H; the baseline lies within half the 15
				// pt height of it.
				Assert.InRange(first.StartBaseLine.Y, 0.02 * H - 7.5, 0.02 * H + 7.5);
				Assert.Equal("https://vendor.example/pdfnet", page.GetHyperlinks().Single().Uri);
			}
		}

		[Fact]
		public void RowOnAPageThatDoesNotExistFailsWithoutOutput()
		{
			string dir = Worker.NewFolder();
			var ds = new DataSet1();
			AddText(ds, 3, "late", 0.5f, 0.5f);

			var (code, stderr, output) = Stamp(dir, MakePdf(dir, 2), ds);

			Assert.Equal(1, code);
			Assert.Contains("page 3", stderr);
			Assert.False(File.Exists(output));
			// Only in.pdf is left: the failed run leaves no partial PDF in the folder.
			Assert.Single(Directory.GetFiles(dir, "*.pdf"));
		}

		[Fact]
		public void EncryptionPresetIsAppliedWhereReadableElseTheCommandFails()
		{
			string dir = Worker.NewFolder();
			var ds = new DataSet1();
			AddText(ds, 1, "secret", 0.5f, 0.5f);
			string pdf = MakePdf(dir, 1);
			if (!OperatingSystem.IsWindows())
			{
				// The presets are DPAPI-protected: not readable here, so no unprotected file is written.
				var (failed, message, missing) = Stamp(dir, pdf, ds, "0");
				Assert.Equal(1, failed);
				Assert.Contains("preset", message);
				Assert.False(File.Exists(missing));
				return;
			}
			// Presets are read from this per-machine file in Documents; the user's existing copy
			// is saved here and restored in finally.
			string presets = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"PDFNET_Encrypt_settings_{Environment.MachineName}.json");
			byte[] saved = File.Exists(presets) ? File.ReadAllBytes(presets) : null;
			try
			{
				// Preset number "1" passed to Stamp selects the second entry; 0x4 and 0x10 are the
				// PDF print and copy permission bits.
				var list = new[]
				{
					new PdfEncryptionSettings(),
					new PdfEncryptionSettings { Name = "p", UserPassword = "open", OwnerPassword = "owner", Permissions = 0x4 | 0x10, EncryptionType = 3 },
				};
				// Protected with DPAPI for the current user, the form the worker must read for
				// this run to succeed.
				File.WriteAllBytes(presets, ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(list)), null, DataProtectionScope.CurrentUser));

				var (code, stderr, output) = Stamp(dir, pdf, ds, "1");

				Assert.True(code == 0, stderr);
				// Without the user password "open", the file cannot be opened.
				Assert.ThrowsAny<Exception>(() => new PdfReader(output).Close());
				var reader = new PdfReader(output, Encoding.ASCII.GetBytes("open"));
				Assert.True(reader.IsEncrypted());
				// Print and copy are granted and modify-contents is not, matching the preset's
				// bits.
				Assert.Equal(PdfWriter.ALLOW_PRINTING | PdfWriter.ALLOW_COPY, reader.Permissions & (PdfWriter.ALLOW_PRINTING | PdfWriter.ALLOW_COPY | PdfWriter.ALLOW_MODIFY_CONTENTS));
				reader.Close();
			}
			finally
			{
				// Puts back the user's own presets, or removes the file if there was none.
				if (saved != null) File.WriteAllBytes(presets, saved);
				else File.Delete(presets);
			}
		}

		// Each value within 0.1 of the expected one.
		private static void Near(double[] expected, params double[] actual) =>
			Assert.True(expected.Zip(actual).All(p => Math.Abs(p.First - p.Second) < 0.1), $"expected {string.Join(", ", expected)}, got {string.Join(", ", actual)}");
	}
}
