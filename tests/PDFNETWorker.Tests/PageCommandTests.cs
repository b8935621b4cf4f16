/*
 * Covers the worker's page commands: pdf2png-init writes the page count to JSON, pdf2png-page
 * renders one page to an image and writes its description, and makeblankpage appends a blank page
 * to edit_temp_d.pdf and prints its description. MakePdf builds the input; a source path carries
 * its password after '?', and exit code 3 means that password is missing or wrong.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;
using PDFNET;
using SkiaSharp;

namespace PDFNETWorker.Tests
{
	public class PageCommandTests
	{
		/// <summary>
		/// Writes a PDF of the given page sizes; each page has a black square in its lower-left corner (unrotated
		/// box); rotate sets /Rotate on every page, password encrypts it.
		/// </summary>
		static string MakePdf(string dir, float width, float height, int pages, int rotate = 0, string password = null)
		{
			string path = Path.Combine(dir, "in.pdf");
			using (var output = new FileStream(path, FileMode.Create))
			{
				var document = new Document(new Rectangle(width, height));
				var writer = PdfWriter.GetInstance(document, output);
				if (password != null)
					writer.SetEncryption(PdfWriter.STANDARD_ENCRYPTION_128, password, "owner", PdfWriter.ALLOW_PRINTING);
				document.Open();
				for (int i = 0; i < pages; i++)
				{
					// NewPage on a page with nothing on it does nothing in iText, so calling it
					// before every square still yields exactly the requested number of pages.
					document.NewPage();
					writer.DirectContent.Rectangle(0, 0, 50, 50);
					writer.DirectContent.Fill();
				}
				document.Close();
			}
			if (rotate != 0)
			{
				// Reading from bytes leaves the file closed, so the stamper can rewrite the same
				// path.
				var reader = new PdfReader(File.ReadAllBytes(path));
				for (int i = 1; i <= pages; i++)
					reader.GetPageN(i).Put(PdfName.Rotate, new PdfNumber(rotate));
				using (var output = new FileStream(path, FileMode.Create))
					new PdfStamper(reader, output).Close();
			}
			return path;
		}

		[Fact]
		public void InitWritesPageCount()
		{
			string dir = Worker.NewFolder();
			string json = Path.Combine(dir, "init.json");
			var (code, stdout, _) = Worker.Run("pdf2png-init", MakePdf(dir, 595, 842, 3) + "?", json);
			Assert.Equal(0, code);
			// Success prints nothing on stdout; the result goes only to the JSON file.
			Assert.Equal("", stdout);
			Assert.Equal(3, (int)JObject.Parse(File.ReadAllText(json))["PageCount"]);
		}

		[Fact]
		public void PasswordIsNeededAndUsed()
		{
			string dir = Worker.NewFolder();
			// A non-ASCII password checks that the text after '?' reaches decryption intact.
			string pdf = MakePdf(dir, 595, 842, 2, password: "秘密pw");
			string json = Path.Combine(dir, "init.json");
			Assert.Equal(3, Worker.Run("pdf2png-init", pdf + "?", json).Code);
			Assert.Equal(3, Worker.Run("pdf2png-page", pdf + "?wrong", "1", json).Code);
			Assert.Equal(0, Worker.Run("pdf2png-init", pdf + "?秘密pw", json).Code);
			Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(json))["PageCount"]);
		}

		[Fact]
		public void PageRendersUnrotatedBoxAndReportsRotation()
		{
			string dir = Worker.NewFolder();
			string json = Path.Combine(dir, "page.json");
			var (code, _, stderr) = Worker.Run("pdf2png-page", MakePdf(dir, 400, 200, 2, rotate: 90) + "?", "2", json);
			Assert.True(code == 0, stderr);
			var info = Newtonsoft.Json.JsonConvert.DeserializeObject<PageRawInfo>(File.ReadAllText(json));
			// WidthPt and HeightPt give the unrotated 400 × 200 box even though Rotation reports
			// 90.
			Assert.Equal((2, 2, 90, 400.0, 200.0, null), (info.PageNumber, info.OriginalPageNumber, info.Rotation, info.WidthPt, info.HeightPt, info.Error));
			Assert.True(Path.IsPathRooted(info.ImagePath));
			using var bitmap = SKBitmap.Decode(info.ImagePath);
			// 400 × 200 points at 150 / 72 pixels per point is 833.3 × 416.7, rounded to 833 ×
			// 417; the image is not turned.
			Assert.Equal((833, 417), (bitmap.Width, bitmap.Height));
			// The square drawn at the lower left of the unrotated box stays there; the opposite corner is blank.
			Assert.True(bitmap.GetPixel(10, bitmap.Height - 10).Red < 50);
			Assert.True(bitmap.GetPixel(bitmap.Width - 10, 10).Red > 200);
		}

		[Fact]
		public void BlankPageIsAppendedToEditTempD()
		{
			string editTemp = Path.Combine(AppPaths.tempDir, "edit_temp_d.pdf");
			File.Delete(editTemp);
			// An empty size argument also succeeds; page 1 of the result is 595 points wide, the
			// A4 width.
			Assert.Equal(0, Worker.Run("makeblankpage", "").Code);
			var (code, stdout, stderr) = Worker.Run("makeblankpage", "B5");
			Assert.True(code == 0, stderr);
			var info = JObject.Parse(stdout)["PageInfo"][0].ToObject<PageRawInfo>();
			// The B5 page is the second one, 516 × 729 points and unrotated.
			Assert.Equal((2, 2, 0, 516.0, 729.0), (info.PageNumber, info.OriginalPageNumber, info.Rotation, info.WidthPt, info.HeightPt));
			Assert.True(File.Exists(info.ImagePath));
			var reader = new PdfReader(editTemp);
			Assert.Equal((2, 595f, 516f), (reader.NumberOfPages, reader.GetPageSize(1).Width, reader.GetPageSize(2).Width));
		}
	}
}
