using iTextSharp.text.pdf;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace PDFNET
{
	/// <summary>
	/// Maps a WPF font family name and style to an embedded Identity-H font through the system's font
	/// manager (fontconfig on Linux, DirectWrite on Windows, i.e. the installed font files). A family that
	/// is not installed, or that lacks a glyph of the text, falls back to a Japanese font. Bold or italic
	/// that the family has no face for is reported so that the caller simulates it.
	/// </summary>
	public static class FontResolver
	{
		static readonly Dictionary<string, BaseFont> fonts = new Dictionary<string, BaseFont>();

		public static (BaseFont Font, bool FakeBold, bool FakeItalic) Get(string family, bool bold, bool italic, string text)
		{
			var style = Style(bold, italic);
			SKTypeface face = string.IsNullOrWhiteSpace(family) ? null : SKFontManager.Default.MatchFamily(family, style);
			if (face != null)
			{
				using var font = new SKFont(face);
				if (!font.ContainsGlyphs(text.Replace("\r", "").Replace("\n", ""))) face = null;
			}
			face ??= SKFontManager.Default.MatchCharacter(null, style, new[] { "ja" }, '日')
				?? throw new InvalidOperationException("no font with Japanese glyphs is installed");
			// A face that is the same file as the regular (upright) one of its family only looks bold
			// (italic) through simulation, which the embedded font does not carry.
			bool fakeBold = bold && SameFile(face, SKFontManager.Default.MatchFamily(face.FamilyName, Style(false, italic)));
			bool fakeItalic = italic && SameFile(face, SKFontManager.Default.MatchFamily(face.FamilyName, Style(bold, false)));
			return (Load(face), fakeBold, fakeItalic);
		}

		static SKFontStyle Style(bool bold, bool italic) => new SKFontStyle(
			bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal, SKFontStyleWidth.Normal,
			italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);

		static string Key(SKTypeface face)
		{
			using var stream = face.OpenStream(out int index);
			return face.FamilyName + "|" + stream?.Length + "|" + index;
		}

		static bool SameFile(SKTypeface face, SKTypeface other) => other != null && Key(face) == Key(other);

		static BaseFont Load(SKTypeface face)
		{
			string key = Key(face);
			if (fonts.TryGetValue(key, out var cached)) return cached;
			byte[] data;
			int index;
			using (var stream = face.OpenStream(out index))
			{
				if (stream == null) throw new InvalidOperationException("font cannot be read: " + face.FamilyName);
				data = new byte[stream.Length];
				stream.Read(data, data.Length);
			}
			// iText picks the font reader by the name's extension; a collection needs its face index.
			bool collection = data.Length > 4 && data[0] == 't' && data[1] == 't' && data[2] == 'c' && data[3] == 'f';
			string name = "font" + (collection ? ".ttc," + index : ".ttf");
			var baseFont = BaseFont.CreateFont(name, BaseFont.IDENTITY_H, BaseFont.EMBEDDED, false, data, null);
			fonts[key] = baseFont;
			return baseFont;
		}
	}
}
