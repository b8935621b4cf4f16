/*
 * Drives the worker's merge, paging, 2in1 and imageonly commands through Worker.Run and checks the
 * PDFs they write, reading text with PdfPig and structure with iTextSharp. MakePdf builds the
 * inputs, one page per text, optionally encrypted or with a text field and a link on one page;
 * page lists reach the worker as JSON files written by WritePages. The merge tests share
 * edit_temp_d.pdf under AppPaths.tempDir and delete it first, because each successful merge call
 * appends to it. Exit code 0 means success, 3 a missing or wrong password, and 1 the other
 * failures checked here.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using PDFNET;
using SkiaSharp;

namespace PDFNETWorker.Tests
{
	public class DocumentCommandTests
	{
		// The members the WPF program reads from acroform.json and annotation.json (names as it spells them).
		class AcroFormDefinition { public List<Paged> fields { get; set; } }
		class AnnotationDefinition { public List<Paged> annotations { get; set; } }
		/// <summary>
		/// Json.NET fills only these members and ignores the rest of each JSON entry.
		/// </summary>
		class Paged { public int page { get; set; } public string AnnotationType { get; set; } public string Target { get; set; } public string Name { get; set; } }

		static readonly string TempPdf = Path.Combine(AppPaths.tempDir, "edit_temp_d.pdf");

		/// <summary>
		/// A PDF with one page per text; page formPage (1-based) carries a text field "name" and a link.
		/// </summary>
		static string MakePdf(string dir, string file, string[] texts, int formPage = 0, string user = null, string owner = null)
		{
			string path = Path.Combine(dir, file);
			var doc = new Document(PageSize.A4);
			var writer = PdfWriter.GetInstance(doc, new FileStream(path, FileMode.Create));
			// The user password defaults to empty, so a file given only an owner password opens
			// without one, as the owner-only merge below needs.
			if (owner != null) writer.SetEncryption(System.Text.Encoding.ASCII.GetBytes(user ?? ""), System.Text.Encoding.ASCII.GetBytes(owner), PdfWriter.ALLOW_PRINTING, PdfWriter.ENCRYPTION_AES_128);
			doc.Open();
			for (int i = 0; i < texts.Length; i++)
			{
				// The first page exists once the document is open, so texts[i] lands on page i +
				// 1.
				if (i > 0) doc.NewPage();
				doc.Add(new Paragraph(texts[i]));
				// With the default formPage of 0 this never matches, so no field or link is added.
				if (i + 1 == formPage)
				{
					writer.AddAnnotation(new TextField(writer, new Rectangle(100, 600, 300, 630), "name").GetTextField());
					writer.AddAnnotation(new PdfAnnotation(writer, 100, 500, 300, 520, new PdfAction("https://example.com/")));
				}
			}
			doc.Close();
			return path;
		}

		static string Text(string pdf, int page)
		{
			using var doc = UglyToad.PdfPig.PdfDocument.Open(pdf);
			return doc.GetPage(page).Text;
		}

		static string WritePages(string dir, object pages)
		{
			string path = Path.Combine(dir, "pages");
			File.WriteAllText(path, JsonConvert.SerializeObject(pages));
			return path;
		}

		[Fact]
		public void MergeAppendsPagesAndWritesFormsAndAnnotations()
		{
			string dir = Worker.NewFolder();
			File.Delete(TempPdf);
			string acro = Path.Combine(dir, "acroform.json");
			// A source is passed as path, '?', password; the empty password here suits an
			// unencrypted file.
			Assert.Equal(0, Worker.Run("merge", MakePdf(dir, "a.pdf", new[] { "Alpha" }) + "?", "False", acro).Code);
			// b.pdf's second page (Gamma) becomes merged page 3, while acroform.json and
			// annotation.json record page 2 for its field and link.
			Assert.Equal(0, Worker.Run("merge", MakePdf(dir, "b.pdf", new[] { "Beta", "Gamma" }, formPage: 2) + "?", "True", acro).Code);

			Assert.Equal(3, new PdfReader(TempPdf).NumberOfPages);
			Assert.Contains("Alpha", Text(TempPdf, 1));
			Assert.Contains("Gamma", Text(TempPdf, 3));
			var fields = JsonConvert.DeserializeObject<AcroFormDefinition>(File.ReadAllText(acro)).fields;
			Assert.Equal(("name", 2), (fields.Single().Name, fields.Single().page));
			// annotation.json is written to AppPaths.tempDir, not beside acroform.json.
			var link = JsonConvert.DeserializeObject<AnnotationDefinition>(File.ReadAllText(Path.Combine(AppPaths.tempDir, "annotation.json")))
				.annotations.Single(a => a.AnnotationType == "Link");
			Assert.Equal(("https://example.com/", 2), (link.Target, link.page));

			// An image file is one page of pixels × 72 / 96 points.
			string png = Path.Combine(dir, "c.png");
			// 200 × 100 pixels × 72 / 96 gives the 150 × 75 point page asserted below.
			using (var bmp = new SKBitmap(200, 100)) File.WriteAllBytes(png, bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray());
			Assert.Equal(0, Worker.Run("merge", png + "?", "False", acro).Code);
			var reader = new PdfReader(TempPdf);
			Assert.Equal(4, reader.NumberOfPages);
			Assert.Equal((150f, 75f), (reader.GetPageSize(4).Width, reader.GetPageSize(4).Height));
		}

		[Fact]
		public void ProtectedPdfMergesWithItsPasswordOnly()
		{
			string dir = Worker.NewFolder();
			File.Delete(TempPdf);
			string acro = Path.Combine(dir, "acroform.json");
			string locked = MakePdf(dir, "locked.pdf", new[] { "Secret" }, user: "pw", owner: "owner");
			// No password and a wrong one both exit with 3, and neither creates edit_temp_d.pdf.
			Assert.Equal(3, Worker.Run("merge", locked + "?", "False", acro).Code);
			Assert.Equal(3, Worker.Run("merge", locked + "?wrong", "False", acro).Code);
			Assert.False(File.Exists(TempPdf));
			Assert.Equal(0, Worker.Run("merge", locked + "?pw", "False", acro).Code);
			string ownerOnly = MakePdf(dir, "owner.pdf", new[] { "Open" }, owner: "owner");
			// Encrypted with only an owner password, this file opens with the empty user password,
			// so it merges without one.
			Assert.Equal(0, Worker.Run("merge", ownerOnly + "?", "False", acro).Code);

			var reader = new PdfReader(TempPdf);
			// The merged result carries no encryption from its encrypted sources.
			Assert.False(reader.IsEncrypted());
			Assert.Equal(2, reader.NumberOfPages);
			Assert.Contains("Open", Text(TempPdf, 2));
		}

		[Fact]
		public void PagingReordersDropsAndRotatesKeepingFormsAndLinks()
		{
			string dir = Worker.NewFolder();
			string src = MakePdf(dir, "src.pdf", new[] { "One", "Two", "Three" }, formPage: 2);
			string dest = Path.Combine(dir, "dest.pdf");
			// Output order follows the list: source page 3 first, then source page 2 rotated 90;
			// source page 1 is dropped.
			var pages = new[] { new PageRawInfo { OriginalPageNumber = 3 }, new PageRawInfo { OriginalPageNumber = 2, Rotation = 90 } };
			Assert.Equal(0, Worker.Run("paging", src, dest, WritePages(dir, pages)).Code);

			var reader = new PdfReader(dest);
			Assert.Equal(2, reader.NumberOfPages);
			Assert.Contains("Three", Text(dest, 1));
			Assert.Contains("Two", Text(dest, 2));
			Assert.Equal((0, 90), (reader.GetPageRotation(1), reader.GetPageRotation(2)));
			// The first value of a field position is its page: the field from source page 2 sits
			// on output page 2.
			Assert.Equal(2, (int)reader.AcroFields.GetFieldPositions("name")[0]);
			// Both annotations of source page 2 survive: the field widget and the link.
			Assert.Equal(2, reader.GetPageN(2).GetAsArray(PdfName.Annots).Size);

			// An Error on any page entry makes paging exit with 1 and repeat that text on stderr.
			pages[1].Error = "render failed";
			var (code, _, err) = Worker.Run("paging", src, dest, WritePages(dir, pages));
			Assert.Equal(1, code);
			Assert.Contains("render failed", err);
		}

		[Fact]
		public void TwoInOneSetsBothPagesOnOneLandscapeSheet()
		{
			string dir = Worker.NewFolder();
			string src = MakePdf(dir, "src.pdf", new[] { "Left", "Right" });
			string output = Path.Combine(dir, "out.pdf");
			Assert.Equal(0, Worker.Run("2in1", src, "1", "2", output).Code);

			var reader = new PdfReader(output);
			Assert.Equal(1, reader.NumberOfPages);
			// 842 × 595 is A4 (595 × 842) turned landscape.
			Assert.Equal((842f, 595f), (reader.GetPageSize(1).Width, reader.GetPageSize(1).Height));
			Assert.Contains("Left", Text(output, 1));
			Assert.Contains("Right", Text(output, 1));

			string missing = Path.Combine(dir, "missing.pdf");
			// Source page 3 does not exist, so the command exits with 1 and writes no output.
			Assert.Equal(1, Worker.Run("2in1", src, "1", "3", missing).Code);
			Assert.False(File.Exists(missing));
		}

		[Fact]
		public void ImageOnlyGivesImagePagesWithoutText()
		{
			string dir = Worker.NewFolder();
			string png = Path.Combine(dir, "p.png");
			using (var bmp = new SKBitmap(100, 50)) File.WriteAllBytes(png, bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray());
			string output = Path.Combine(dir, "out.pdf");
			// The page takes its 200 × 100 point size from WidthPt and HeightPt, not from the 100
			// × 50 pixel image, and Rotation becomes /Rotate 270.
			var pages = new List<PageRawInfo> { new() { ImagePath = png, WidthPt = 200, HeightPt = 100, Rotation = 270 } };
			Assert.Equal(0, Worker.Run("imageonly", WritePages(dir, pages), output).Code);

			using (var doc = UglyToad.PdfPig.PdfDocument.Open(output))
			{
				var page = doc.GetPage(1);
				Assert.Single(page.GetImages());
				// No letters: the page holds only the image, with no text layer.
				Assert.Empty(page.Letters);
			}
			var reader = new PdfReader(output);
			Assert.Equal((200f, 100f, 270), (reader.GetPageSize(1).Width, reader.GetPageSize(1).Height, reader.GetPageRotation(1)));

			pages.Add(new PageRawInfo { Error = "PasswordProtected" });
			// Deleting the earlier output first lets the File.Exists check show that a failing
			// list writes nothing.
			File.Delete(output);
			Assert.Equal(1, Worker.Run("imageonly", WritePages(dir, pages), output).Code);
			Assert.False(File.Exists(output));
		}
	}
}
