/*
 * Tests the worker's gettext and gettagtext commands end to end. Each test builds a small PDF with
 * iTextSharp in a fresh folder and runs the worker in process with command-line style arguments.
 * It then checks the exit code, stderr and the written output file.
 */
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json.Linq;

namespace PDFNETWorker.Tests
{
	public class TextCommandTests
	{
		/// <summary>
		/// MakePdf draws with this font, and the X check later uses it, so the expected width
		/// matches the drawn glyphs.
		/// </summary>
		private static readonly BaseFont helvetica = BaseFont.CreateFont(BaseFont.HELVETICA, BaseFont.WINANSI, false);

		// A PDF whose pages are drawn by the given actions, one page each.
		private static string MakePdf(string dir, params Action<PdfContentByte>[] pages)
		{
			string path = Path.Combine(dir, "in.pdf");
			using (var stream = new FileStream(path, FileMode.Create))
			{
				var document = new Document(PageSize.A4);
				var writer = PdfWriter.GetInstance(document, stream);
				document.Open();
				foreach (var draw in pages)
				{
					document.NewPage();
					var cb = writer.DirectContent;
					// Every page action runs inside one text block with Helvetica 12 already set,
					// so actions only position and show text.
					cb.BeginText();
					cb.SetFontAndSize(helvetica, 12);
					draw(cb);
					cb.EndText();
				}
				document.Close();
			}
			return path;
		}

		[Fact]
		public void GetTextWritesThePageLinesInOrderWithHiddenText()
		{
			string dir = Worker.NewFolder();
			string pdf = MakePdf(dir,
				cb => cb.ShowTextAligned(Element.ALIGN_LEFT, "Other page", 72, 700, 0),
				cb =>
				{
					cb.ShowTextAligned(Element.ALIGN_LEFT, "First line", 72, 700, 0);
					// Mode 3 neither fills nor strokes, so this line is invisible yet stays in the
					// content stream and must still be extracted.
					cb.SetTextRenderingMode(3);
					cb.ShowTextAligned(Element.ALIGN_LEFT, "<l>Hidden T1234567890123</l>", 72, 680, 0);
					cb.SetTextRenderingMode(0);
					cb.ShowTextAligned(Element.ALIGN_LEFT, "Last line", 72, 660, 0);
				});
			string output = Path.Combine(dir, "out.txt");

			// Page "2" is 1-based, so "Other page" on page 1 must not appear in the output.
			var (code, _, stderr) = Worker.Run("gettext", pdf, "2", output);

			Assert.True(code == 0, stderr);
			// Line endings are normalised and the text trimmed, so the platform's newline and
			// trailing blanks don't matter.
			var lines = File.ReadAllText(output).Replace("\r\n", "\n").Trim().Split('\n');
			// The body only: the app writes the "--- Page N ---" header.
			Assert.Equal(new[] { "First line", "<l>Hidden T1234567890123</l>", "Last line" }, lines);
		}

		[Fact]
		public void GetTextFailsForAPageNotInTheDocument()
		{
			string dir = Worker.NewFolder();
			string pdf = MakePdf(dir, cb => cb.ShowTextAligned(Element.ALIGN_LEFT, "Only page", 72, 700, 0));

			var (code, _, stderr) = Worker.Run("gettext", pdf, "2", Path.Combine(dir, "out.txt"));

			Assert.Equal(1, code);
			Assert.Contains("page 2", stderr);
		}

		[Fact]
		public void GetTagTextGivesTheInnermostTagOfEachRun()
		{
			string dir = Worker.NewFolder();
			// An embedded Identity-H font is needed to draw the CJK text, so this test relies on
			// that font file existing.
			var gothic = BaseFont.CreateFont("/usr/share/fonts/opentype/ipafont-gothic/ipag.ttf", BaseFont.IDENTITY_H, BaseFont.EMBEDDED);
			string pdf = MakePdf(dir, cb =>
			{
				cb.ShowTextAligned(Element.ALIGN_LEFT, "Before", 72, 700, 0);
				// SetLiteral writes raw operators: BMC opens a marked-content run tagged Outer,
				// and the paired EMCs close Inner and then Outer.
				cb.SetLiteral("/Outer BMC\n");
				cb.ShowTextAligned(Element.ALIGN_LEFT, "Hello ", 72, 680, 0);
				cb.SetLiteral("/Inner BMC\n");
				cb.ShowText("World");
				cb.SetFontAndSize(gothic, 12);
				cb.ShowTextAligned(Element.ALIGN_LEFT, "請求書", 72, 660, 0);
				cb.SetLiteral("EMC\nEMC\n");
				cb.ShowTextAligned(Element.ALIGN_LEFT, "After", 72, 640, 0);
			});
			string output = Path.Combine(dir, "out.json");

			var (code, _, stderr) = Worker.Run("gettagtext", pdf, output);

			Assert.True(code == 0, stderr);
			var items = JArray.Parse(File.ReadAllText(output));
			// Text outside any tag reads as "|" because a null or empty Tag adds nothing.
			// Switching fonts keeps 請求書 inside Inner.
			Assert.Equal(new[] { "Before|", "Hello |Outer", "World|Inner", "請求書|Inner", "After|" },
				items.Select(i => (string)i["Text"] + "|" + (string)i["Tag"]));
			Assert.All(items, i => Assert.Equal(1, (int)i["Page"]));
			// "World" follows "Hello " on its baseline.
			var world = items[2];
			// ShowText continued from the end of "Hello ", so X is 72 plus that string's width at
			// 12 points.
			Assert.Equal(72 + helvetica.GetWidthPoint("Hello ", 12), (float)world["X"], 0.01f);
			Assert.Equal(680f, (float)world["Y"], 0.01f);
		}
	}
}
