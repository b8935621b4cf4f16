// Stand-in for iText 5's iTextSharp.text.pdf.parser namespace, written for this project: the font
// knowledge the processor needs to turn shown strings into Unicode text and to advance past them.
using System.Collections.Generic;
using System.Text;

namespace iTextSharp.text.pdf.parser
{
	/// <summary>
	/// A font of a page's resources: splits shown bytes into codes (two bytes for Type0 fonts, one
	/// otherwise) and gives each code its text (ToUnicode map, else the simple encoding: WinAnsi with
	/// /Differences) and its width in thousandths of the font size.
	/// </summary>
	internal class ParserFont
	{
		private static readonly HashSet<string> standardFonts = new HashSet<string>
		{
			BaseFont.COURIER, BaseFont.COURIER_BOLD, BaseFont.COURIER_OBLIQUE, BaseFont.COURIER_BOLDOBLIQUE,
			BaseFont.HELVETICA, BaseFont.HELVETICA_BOLD, BaseFont.HELVETICA_OBLIQUE, BaseFont.HELVETICA_BOLDOBLIQUE,
			BaseFont.TIMES_ROMAN, BaseFont.TIMES_BOLD, BaseFont.TIMES_ITALIC, BaseFont.TIMES_BOLDITALIC,
			BaseFont.SYMBOL, BaseFont.ZAPFDINGBATS
		};
		private static readonly string winAnsi = PdfEncodings.ConvertToString(AllBytes(), BaseFont.CP1252);

		private readonly Dictionary<int, string> toUnicode = new Dictionary<int, string>();
		private readonly Dictionary<int, float> widths = new Dictionary<int, float>();
		private readonly char[] encoding = winAnsi.ToCharArray();
		private readonly float defaultWidth;
		private readonly BaseFont metrics;

		public bool TwoByte { get; }

		public ParserFont(PdfDictionary font)
		{
			TwoByte = PdfName.Type0.Equals(font.GetAsName(PdfName.Subtype));
			if (PdfReader.GetPdfObject(font.Get(PdfName.Tounicode)) is PrStream map)
				ReadToUnicode(PdfReader.GetStreamBytes(map));
			if (TwoByte)
			{
				var cidFont = font.GetAsArray(PdfName.Descendantfonts)?.GetAsDict(0);
				defaultWidth = cidFont?.GetAsNumber(PdfName.Dw)?.FloatValue ?? 1000;
				ReadCidWidths(cidFont?.GetAsArray(PdfName.W));
				return;
			}
			var differences = font.GetAsDict(PdfName.Encoding)?.GetAsArray(PdfName.Differences);
			int next = 0;
			for (int i = 0; differences != null && i < differences.Size; i++)
			{
				var item = differences[i];
				if (item is PdfNumber start) next = start.IntValue;
				else if (item is PdfName glyph && next < 256)
				{
					var unicode = GlyphList.NameToUnicode(PdfName.DecodeName(glyph.ToString()));
					if (unicode != null && unicode.Length > 0) encoding[next] = (char)unicode[0];
					next++;
				}
			}
			var widthArray = font.GetAsArray(PdfName.Widths);
			int first = font.GetAsNumber(PdfName.Firstchar)?.IntValue ?? 0;
			for (int i = 0; widthArray != null && i < widthArray.Size; i++)
				widths[first + i] = widthArray.GetAsNumber(i)?.FloatValue ?? 0;
			string baseFont = PdfName.DecodeName(font.GetAsName(PdfName.Basefont)?.ToString() ?? "/");
			if (widthArray == null && standardFonts.Contains(baseFont))
				metrics = BaseFont.CreateFont(baseFont, BaseFont.CP1252, BaseFont.NOT_EMBEDDED);
		}

		public string Text(int code)
		{
			if (toUnicode.TryGetValue(code, out var text)) return text;
			return TwoByte || code > 255 ? "" : encoding[code].ToString();
		}

		public float Width(int code)
		{
			if (widths.TryGetValue(code, out var width)) return width;
			if (metrics != null && code < 256) return metrics.GetWidth(winAnsi[code]);
			return defaultWidth;
		}

		// The bfchar and bfrange entries of a ToUnicode CMap, read with the port's content parser.
		private void ReadToUnicode(byte[] data)
		{
			var parser = new PdfContentParser(new PrTokeniser(new RandomAccessFileOrArray(data)));
			var operands = new List<PdfObject>();
			while (parser.Parse(operands).Count > 0)
			{
				string op = operands[operands.Count - 1].ToString();
				if (op == "endbfchar")
				{
					for (int i = 0; i + 2 < operands.Count; i += 2)
						toUnicode[Code(operands[i])] = Utf16(((PdfString)operands[i + 1]).GetBytes());
				}
				else if (op == "endbfrange")
				{
					for (int i = 0; i + 3 < operands.Count; i += 3)
					{
						int low = Code(operands[i]), high = Code(operands[i + 1]);
						if (operands[i + 2] is PdfArray targets)
						{
							for (int c = low; c <= high && c - low < targets.Size; c++)
								toUnicode[c] = Utf16(targets.GetAsString(c - low).GetBytes());
							continue;
						}
						// The last byte of the destination counts up with the code.
						byte[] dest = ((PdfString)operands[i + 2]).GetBytes();
						for (int c = low; c <= high; c++)
						{
							toUnicode[c] = Utf16(dest);
							dest = (byte[])dest.Clone();
							dest[dest.Length - 1]++;
						}
					}
				}
			}
		}

		// /W of a CIDFont: "c [w1 w2 …]" gives widths from c on, "c1 c2 w" one width for a range.
		private void ReadCidWidths(PdfArray w)
		{
			for (int i = 0; w != null && i + 1 < w.Size; )
			{
				int first = w.GetAsNumber(i).IntValue;
				if (w.GetAsArray(i + 1) is PdfArray list)
				{
					for (int k = 0; k < list.Size; k++) widths[first + k] = list.GetAsNumber(k).FloatValue;
					i += 2;
				}
				else
				{
					int last = w.GetAsNumber(i + 1).IntValue;
					float width = w.GetAsNumber(i + 2).FloatValue;
					for (int c = first; c <= last; c++) widths[c] = width;
					i += 3;
				}
			}
		}

		private static int Code(PdfObject value)
		{
			int code = 0;
			foreach (byte b in ((PdfString)value).GetBytes()) code = (code << 8) | b;
			return code;
		}

		private static string Utf16(byte[] bytes) => Encoding.BigEndianUnicode.GetString(bytes);

		private static byte[] AllBytes()
		{
			var bytes = new byte[256];
			for (int i = 0; i < 256; i++) bytes[i] = (byte)i;
			return bytes;
		}
	}
}
