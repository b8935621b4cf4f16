using System;
using System.Collections.Generic;
using System.IO;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.parser;
using Newtonsoft.Json;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace PDFNET
{
	/// <summary>
	/// gettext (the text of one page) and gettagtext (every text run of a document with its tag).
	/// </summary>
	public static class TextCommands
	{
		/// <summary>
		/// gettext &lt;pdf&gt; &lt;pageNumber&gt; &lt;out&gt;: writes the page's text in UTF-8, in content order with a
		/// line break between lines, invisible text included. Only the page body: the app writes the
		/// "--- Page N ---" line before each page it joins.
		/// </summary>
		public static int GetText(string[] args)
		{
			string source = Program.Arg(args, 1, "pdf");
			string pageArg = Program.Arg(args, 2, "pageNumber");
			string output = Program.Arg(args, 3, "output");
			using (var document = UglyToad.PdfPig.PdfDocument.Open(source))
			{
				if (!int.TryParse(pageArg, out int pageNumber) || pageNumber < 1 || pageNumber > document.NumberOfPages)
					throw new ArgumentException("gettext: page " + pageArg + " is not in the document (" + document.NumberOfPages + " pages)");
				File.WriteAllText(output, ContentOrderTextExtractor.GetText(document.GetPage(pageNumber)));
			}
			return 0;
		}

		/// <summary>
		/// gettagtext &lt;pdf&gt; &lt;out&gt;: writes every text run of every page as a JSON array of PdfTextItem.
		/// </summary>
		public static int GetTagText(string[] args)
		{
			string source = Program.Arg(args, 1, "pdf");
			string output = Program.Arg(args, 2, "output");
			var items = new List<PdfTextItem>();
			using (var reader = new PdfReader(source))
			{
				for (int page = 1; page <= reader.NumberOfPages; page++)
				{
					var strategy = new TaggedTextExtractionStrategy();
					var processor = new PdfContentStreamProcessor(strategy);
					var begin = new BdcOperator(strategy.TagStack);
					processor.RegisterContentOperator("BMC", begin);
					processor.RegisterContentOperator("BDC", begin);
					processor.RegisterContentOperator("EMC", new EmcOperator(strategy.TagStack));
					processor.ProcessContent(reader.GetPageContent(page), reader.GetPageN(page).GetAsDict(PdfName.Resources));
					strategy.Items.ForEach(item => item.Page = page);
					items.AddRange(strategy.Items);
				}
			}
			File.WriteAllText(output, JsonConvert.SerializeObject(items, Formatting.Indented));
			return 0;
		}
	}
}
