using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace PDFNET
{
	/// <summary>
	/// stamp &lt;inputPdf&gt; &lt;outputPdf&gt; &lt;datasetXml&gt; &lt;EncryptNo&gt;: draws the placement rows of the
	/// program's DataSet1 (written with its schema) over the pages, in each page's unrotated space and in
	/// ascending zindex, adds their links, then applies the chosen encryption preset. The result is written
	/// to a temporary file and moved into place.
	/// </summary>
	public static class StampCommand
	{
		static readonly string[] placementTables = { "DataTableStampPlacement", "DataTableTextPlacement", "DataTableRectPlacement" };

		public static int Run(string[] args)
		{
			string inputPdf = Program.Arg(args, 1, "inputPdf");
			string outputPdf = Program.Arg(args, 2, "outputPdf");
			string datasetXml = Program.Arg(args, 3, "datasetXml");
			string encryptNo = args.Length > 4 ? args[4] : "";

			// The preset is read first, so that an unreadable one stops the command before anything is written.
			var preset = LoadEncryptPreset(encryptNo);
			var ds = new DataSet();
			ds.ReadXml(datasetXml);
			// OrderBy is stable: rows with the same zindex keep their table order.
			var rows = placementTables.Where(t => ds.Tables.Contains(t))
				.SelectMany(t => ds.Tables[t].Rows.Cast<DataRow>())
				.OrderBy(r => Int(r, "zindex")).ToList();

			var reader = new PdfReader(inputPdf);
			try
			{
				foreach (var row in rows)
				{
					int page = Int(row, "Page");
					if (page < 1 || page > reader.NumberOfPages)
						throw new ArgumentException($"stamp: {row.Table.TableName} row {Str(row, "ID")} is on page {page}, but the PDF has {reader.NumberOfPages} pages");
				}
				Program.WriteAtomic(outputPdf, output =>
				{
					var stamper = new PdfStamper(reader, output);
					stamper.RotateContents = false;
					// AES-256 as ISO 32000-2 has it (revision 6), not the deprecated revision 5.
					if (preset != null)
						stamper.SetEncryption(preset.EncryptionType == 2 ? PdfWriter.ENCRYPTION_AES_128 : PdfWriter.ENCRYPTION_AES_256_V3,
							preset.UserPassword ?? "", preset.OwnerPassword ?? "", Permissions(preset.Permissions));
					var drawer = new Drawer(stamper, reader, ds);
					foreach (var row in rows)
						drawer.Draw(row);
					stamper.Close();
				});
			}
			finally
			{
				reader.Close();
			}
			return 0;
		}

		/// <summary>
		/// The preset EncryptNo (0-based) from the program's presets file, or null for no encryption: EncryptNo
		/// empty, not a preset, or a preset never saved (EncryptionType other than 2 AES-128 / 3 AES-256). A
		/// file that cannot be read (missing, not protected for this user, not Windows) fails the command.
		/// </summary>
		static PdfEncryptionSettings LoadEncryptPreset(string encryptNo)
		{
			if (string.IsNullOrWhiteSpace(encryptNo)) return null;
			string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"PDFNET_Encrypt_settings_{Environment.MachineName}.json");
			List<PdfEncryptionSettings> list;
			try
			{
				byte[] json = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
				list = JsonConvert.DeserializeObject<List<PdfEncryptionSettings>>(Encoding.UTF8.GetString(json));
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException($"stamp: encryption preset {encryptNo} cannot be read from {path}: {ex.Message}", ex);
			}
			if (!int.TryParse(encryptNo.Trim(), out int index) || list == null || index < 0 || index >= list.Count) return null;
			var preset = list[index];
			return preset.EncryptionType == 2 || preset.EncryptionType == 3 ? preset : null;
		}

		/// <summary>
		/// EncryptWindow's bits (0x4 print, 0x8 modify, 0x10 copy, 0x20 annotations) as iText's; printing
		/// is allowed at full quality.
		/// </summary>
		static int Permissions(int bits) =>
			((bits & 0x4) != 0 ? PdfWriter.ALLOW_PRINTING : 0)
			| ((bits & 0x8) != 0 ? PdfWriter.ALLOW_MODIFY_CONTENTS : 0)
			| ((bits & 0x10) != 0 ? PdfWriter.ALLOW_COPY : 0)
			| ((bits & 0x20) != 0 ? PdfWriter.ALLOW_MODIFY_ANNOTATIONS : 0);

		static bool Has(DataRow r, string c) => r.Table.Columns.Contains(c) && !r.IsNull(c);
		static double Num(DataRow r, string c, double def = 0) => Has(r, c) ? Convert.ToDouble(r[c], CultureInfo.InvariantCulture) : def;
		static int Int(DataRow r, string c, int def = 0) => Has(r, c) ? Convert.ToInt32(r[c], CultureInfo.InvariantCulture) : def;
		static string Str(DataRow r, string c) => Has(r, c) ? r[c].ToString() : "";
		/// <summary>A packed 0xAARRGGBB colour; opaque colours are negative ints.</summary>
		static int Argb(DataRow r, string c, int def = 0) => Has(r, c) ? unchecked((int)Convert.ToInt64(r[c], CultureInfo.InvariantCulture)) : def;

		sealed class Drawer
		{
			readonly PdfStamper stamper;
			readonly PdfReader reader;
			readonly DataSet ds;

			public Drawer(PdfStamper stamper, PdfReader reader, DataSet ds)
			{
				this.stamper = stamper;
				this.reader = reader;
				this.ds = ds;
			}

			public void Draw(DataRow row)
			{
				int page = Int(row, "Page");
				var cb = stamper.GetOverContent(page);
				// The frame the page image shows: the unrotated crop box within the media box.
				Rectangle media = reader.GetPageSize(page), crop = reader.GetCropBox(page);
				var frame = new Rectangle(Math.Max(media.Left, crop.Left), Math.Max(media.Bottom, crop.Bottom),
					Math.Min(media.Right, crop.Right), Math.Min(media.Top, crop.Top));
				cb.SaveState();
				switch (row.Table.TableName)
				{
					case "DataTableStampPlacement": DrawStamp(row, cb, frame, page); break;
					case "DataTableTextPlacement": DrawText(row, cb, frame, page); break;
					default: DrawShape(row, cb, frame, page); break;
				}
				cb.RestoreState();
			}

			static double X(Rectangle f, double left) => f.Left + left * f.Width;
			static double Y(Rectangle f, double top) => f.Top - top * f.Height;

			/// <summary>
			/// Moves the origin to the object's centre, turned by the row's Rotation (clockwise on screen,
			/// so counter-clockwise by -Rotation in PDF space). Returns the half sizes of the turned w×h box.
			/// </summary>
			static (double, double) Centre(PdfContentByte cb, double x, double y, double w, double h, double rotation)
			{
				double a = -rotation * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
				cb.ConcatCtm((float)cos, (float)sin, (float)-sin, (float)cos, (float)x, (float)y);
				return ((Math.Abs(w * cos) + Math.Abs(h * sin)) / 2, (Math.Abs(w * sin) + Math.Abs(h * cos)) / 2);
			}

			static void Opacity(PdfContentByte cb, double opacity)
			{
				if (opacity < 1)
					cb.SetGState(new PdfGState { FillOpacity = (float)opacity, StrokeOpacity = (float)opacity });
			}

			void DrawStamp(DataRow row, PdfContentByte cb, Rectangle frame, int page)
			{
				string file = Str(row, "filename");
				if (!File.Exists(file))
				{
					Console.Error.WriteLine("stamp: image not found, skipped: " + file);
					return;
				}
				double w = Num(row, "Width") > 0 ? Num(row, "Width") * frame.Width : 0;
				double h = Num(row, "Height") > 0 ? Num(row, "Height") * frame.Height : 0;
				// The program shows a stamp that is in neither stamp table at half opacity.
				double opacity = 0.5;
				bool keyed = false;
				int key = 0xFFFFFF;
				var master = Master("DataTableStamp", file) ?? Master("DataTableTempStamp", file);
				if (master != null)
				{
					opacity = Num(master, "forecolor", 100) / 100;
					keyed = Has(master, "flgtransparent") && Convert.ToBoolean(master["flgtransparent"]);
					key = Argb(master, "transparentcolor", 0xFFFFFF);
					if (w == 0 && h == 0)
					{
						w = Num(master, "width");
						h = Num(master, "height");
					}
				}
				var (image, dpi) = LoadImage(file, keyed, key);
				if (image == null)
				{
					Console.Error.WriteLine("stamp: image cannot be read, skipped: " + file);
					return;
				}
				if (master == null && w == 0 && h == 0)
				{
					w = image.Width * 72 / dpi;
					h = image.Height * 72 / dpi;
				}
				if (w <= 0 || h <= 0) return;
				double x = X(frame, Num(row, "Left")), y = Y(frame, Num(row, "Top"));
				Opacity(cb, opacity);
				var (hw, hh) = Centre(cb, x, y, w, h, Num(row, "Rotation"));
				cb.AddImage(image, (float)w, 0, 0, (float)h, (float)(-w / 2), (float)(-h / 2));
				Link(page, Str(row, "URL"), x - hw, y - hh, x + hw, y + hh);
			}

			DataRow Master(string table, string file) => ds.Tables.Contains(table)
				? ds.Tables[table].Rows.Cast<DataRow>().FirstOrDefault(r => Str(r, "filename") == file) : null;

			/// <summary>
			/// The stamp image and its horizontal DPI (96 when the file has none). A JPEG without a colour key
			/// is embedded as it is; anything else is decoded to RGB with its alpha as a soft mask, the key
			/// colour (exact RGB match) made transparent.
			/// </summary>
			static (Image, double) LoadImage(string file, bool keyed, int key)
			{
				byte[] data = File.ReadAllBytes(file);
				Image direct = null;
				try { direct = Image.GetInstance(data); } catch (Exception) { }
				double dpi = direct != null && direct.DpiX > 0 ? direct.DpiX : 96;
				if (direct is Jpeg && !keyed) return (direct, dpi);
				using var codec = SKCodec.Create(new MemoryStream(data));
				if (codec == null) return (direct, dpi);
				var info = codec.Info.WithColorType(SKColorType.Rgba8888).WithAlphaType(SKAlphaType.Unpremul);
				using var bitmap = SKBitmap.Decode(codec, info);
				if (bitmap == null) return (direct, dpi);
				byte[] rgba = bitmap.Bytes;
				int n = bitmap.Width * bitmap.Height;
				byte[] rgb = new byte[n * 3], alpha = new byte[n];
				bool masked = false;
				for (int i = 0; i < n; i++)
				{
					byte r = rgba[i * 4], g = rgba[i * 4 + 1], b = rgba[i * 4 + 2];
					rgb[i * 3] = r;
					rgb[i * 3 + 1] = g;
					rgb[i * 3 + 2] = b;
					alpha[i] = keyed && ((r << 16) | (g << 8) | b) == (key & 0xFFFFFF) ? (byte)0 : rgba[i * 4 + 3];
					masked |= alpha[i] != 255;
				}
				var image = Image.GetInstance(bitmap.Width, bitmap.Height, 3, 8, rgb);
				if (masked)
				{
					var mask = Image.GetInstance(bitmap.Width, bitmap.Height, 1, 8, alpha);
					mask.MakeMask();
					image.ImageMask = mask;
				}
				return (image, dpi);
			}

			void DrawText(DataRow row, PdfContentByte cb, Rectangle frame, int page)
			{
				string text = Str(row, "Text"), fieldName = Str(row, "FieldName");
				// OCR rows (FieldName hidetext…) give their box as fractions of the page and stay invisible
				// but searchable; other boxes are WPF layout sizes in 1/96 inch.
				bool hidden = fieldName.StartsWith("hidetext", StringComparison.Ordinal);
				double w = Num(row, "Width") * (hidden ? frame.Width : 0.75);
				double h = Num(row, "Height") * (hidden ? frame.Height : 0.75);
				int fore = Argb(row, "ColorARGB"), back = Argb(row, "BackColorARGB");
				// Text and background both transparent is a placeholder box on the canvas; the free-edition
				// watermark row has a transparent colour too but is shown in its RGB.
				bool invisible = hidden || ((fore >> 24) & 0xFF) == 0 && ((back >> 24) & 0xFF) == 0
					&& !Str(row, "ID").StartsWith("watermark_", StringComparison.Ordinal);
				double size = Num(row, "Size", 10);
				double lineHeight = size * (Num(row, "LineSpacing", 1) > 0 ? Num(row, "LineSpacing", 1) : 1);
				int style = Int(row, "Style");
				double x = X(frame, Num(row, "Left")), y = Y(frame, Num(row, "Top"));

				var (hw, hh) = Centre(cb, x, y, w, h, Num(row, "Rotation"));
				if (((back >> 24) & 0xFF) != 0)
				{
					cb.SetRgbColorFill((back >> 16) & 0xFF, (back >> 8) & 0xFF, back & 0xFF);
					cb.Rectangle((float)(-w / 2), (float)(-h / 2), (float)w, (float)h);
					cb.Fill();
				}
				if (fieldName != "") cb.SetLiteral("/" + NameText(fieldName) + " BMC\n");
				if (text != "")
				{
					string[] lines = text.Replace("\r\n", "\n").Split('\n', '\r');
					var (font, fakeBold, fakeItalic) = FontResolver.Get(Str(row, "Font"), (style & 1) != 0, (style & 2) != 0, text);
					float ascent = font.GetFontDescriptor(BaseFont.ASCENT, 1000), descent = font.GetFontDescriptor(BaseFont.DESCENT, 1000);
					// Each line is lineHeight tall, its baseline split by the font's ascent to descent.
					double first = h / 2 - lineHeight * (ascent - descent > 0 ? ascent / (ascent - descent) : 0.8);
					cb.SetRgbColorFill((fore >> 16) & 0xFF, (fore >> 8) & 0xFF, fore & 0xFF);
					cb.SetRgbColorStroke((fore >> 16) & 0xFF, (fore >> 8) & 0xFF, fore & 0xFF);
					cb.BeginText();
					cb.SetFontAndSize(font, (float)size);
					if (invisible) cb.SetTextRenderingMode(PdfContentByte.TEXT_RENDER_MODE_INVISIBLE);
					else if (fakeBold)
					{
						cb.SetTextRenderingMode(PdfContentByte.TEXT_RENDER_MODE_FILL_STROKE);
						cb.SetLineWidth((float)(size / 30));
					}
					for (int i = 0; i < lines.Length; i++)
					{
						cb.SetTextMatrix(1, 0, fakeItalic ? 0.21f : 0, 1, (float)(-w / 2), (float)(first - i * lineHeight));
						cb.ShowText(lines[i]);
					}
					cb.EndText();
					if ((style & 4) != 0 && !invisible)
					{
						float position = font.GetFontDescriptor(BaseFont.UNDERLINE_POSITION, (float)size);
						cb.SetLineWidth(Math.Max(font.GetFontDescriptor(BaseFont.UNDERLINE_THICKNESS, (float)size), 0.5f));
						for (int i = 0; i < lines.Length; i++)
						{
							double ly = first - i * lineHeight + position;
							cb.MoveTo((float)(-w / 2), (float)ly);
							cb.LineTo((float)(-w / 2 + font.GetWidthPoint(lines[i], (float)size)), (float)ly);
						}
						cb.Stroke();
					}
				}
				if (fieldName != "") cb.SetLiteral("EMC\n");
				Link(page, Str(row, "URL"), x - hw, y - hh, x + hw, y + hh);
			}

			/// <summary>
			/// A marked-content tag as PDF name text: UTF-8, with delimiters and bytes outside ! to ~ as #xx.
			/// </summary>
			static string NameText(string name)
			{
				var sb = new StringBuilder();
				foreach (byte b in Encoding.UTF8.GetBytes(name))
					sb.Append(b < 0x21 || b > 0x7E || "#()<>[]{}/%".IndexOf((char)b) >= 0 ? "#" + b.ToString("X2") : ((char)b).ToString());
				return sb.ToString();
			}

			/// <summary>
			/// Rect (and any unknown ShapeType) and Ellipse: centre and size fractions, filled and stroked at
			/// opacity Size or outlined only when Size is 0, the stroke (width Style) inside the bounds as WPF
			/// draws it. Line: from (Left, Top) to (Width, Height) with the caps that URL names. PolyLine is
			/// not drawn by the program.
			/// </summary>
			void DrawShape(DataRow row, PdfContentByte cb, Rectangle frame, int page)
			{
				string shape = Str(row, "ShapeType");
				if (shape == "PolyLine") return;
				int color = Argb(row, "ColorARGB");
				int r = (color >> 16) & 0xFF, g = (color >> 8) & 0xFF, b = color & 0xFF;
				double opacity = Num(row, "Size", 1), thickness = Num(row, "Style", 1);
				cb.SetRgbColorFill(r, g, b);
				cb.SetRgbColorStroke(r, g, b);
				cb.SetLineWidth((float)thickness);
				double x = X(frame, Num(row, "Left")), y = Y(frame, Num(row, "Top"));
				if (shape == "Line")
				{
					Opacity(cb, opacity);
					DrawLine(cb, x, y, X(frame, Num(row, "Width")), Y(frame, Num(row, "Height")), thickness, Str(row, "URL"));
					return;
				}
				double w = Num(row, "Width") * frame.Width, h = Num(row, "Height") * frame.Height;
				bool outline = opacity == 0;
				if (!outline) Opacity(cb, opacity);
				double inset = Math.Min(thickness, Math.Min(w, h)) / 2;
				float llx = (float)(x - w / 2 + inset), lly = (float)(y - h / 2 + inset), urx = (float)(x + w / 2 - inset), ury = (float)(y + h / 2 - inset);
				if (shape == "Ellipse") cb.Ellipse(llx, lly, urx, ury);
				else cb.Rectangle(llx, lly, urx - llx, ury - lly);
				if (thickness <= 0) { if (outline) cb.NewPath(); else cb.Fill(); }
				else if (outline) cb.Stroke();
				else cb.FillStroke();
				Link(page, Str(row, "URL"), x - w / 2, y - h / 2, x + w / 2, y + h / 2);
			}

			/// <summary>
			/// A line with the caps "StartArrow:X,EndArrow:Y" as the program draws them: arrows 4 × thickness
			/// long with their tip pulled back by one thickness and the line shortened under them; round and
			/// square caps of thickness + 4 centred half their size back from the end.
			/// </summary>
			static void DrawLine(PdfContentByte cb, double x1, double y1, double x2, double y2, double t, string caps)
			{
				string startCap = "None", endCap = "None";
				var parts = (caps ?? "").Split(',');
				if (parts.Length == 2)
				{
					startCap = parts[0].Contains(':') ? parts[0].Split(':')[1] : parts[0];
					endCap = parts[1].Contains(':') ? parts[1].Split(':')[1] : parts[1];
				}
				double angle = Math.Atan2(y2 - y1, x2 - x1), gap = t * 4 / 2 + t / 2;
				double sx = x1, sy = y1, ex = x2, ey = y2;
				if (IsArrow(startCap)) { sx += gap * Math.Cos(angle); sy += gap * Math.Sin(angle); }
				if (IsArrow(endCap)) { ex -= gap * Math.Cos(angle); ey -= gap * Math.Sin(angle); }
				if (t > 0)
				{
					cb.MoveTo((float)sx, (float)sy);
					cb.LineTo((float)ex, (float)ey);
					cb.Stroke();
				}
				Cap(cb, endCap, x1, y1, x2, y2, t);
				Cap(cb, startCap, x2, y2, x1, y1, t);
			}

			static bool IsArrow(string cap) => cap.Equals("OpenArrow", StringComparison.OrdinalIgnoreCase) || cap.Equals("ClosedArrow", StringComparison.OrdinalIgnoreCase);

			/// <summary>The cap at (x2, y2) of a line coming from (x1, y1).</summary>
			static void Cap(PdfContentByte cb, string cap, double x1, double y1, double x2, double y2, double t)
			{
				double angle = Math.Atan2(y2 - y1, x2 - x1), cos = Math.Cos(angle), sin = Math.Sin(angle);
				switch (cap.ToLowerInvariant())
				{
					case "openarrow":
					case "closedarrow":
						double size = t * 4, tipX = x2 - t * cos, tipY = y2 - t * sin;
						double backX = tipX - size * cos, backY = tipY - size * sin;
						cb.MoveTo((float)(backX + size / 2 * sin), (float)(backY - size / 2 * cos));
						cb.LineTo((float)tipX, (float)tipY);
						cb.LineTo((float)(backX - size / 2 * sin), (float)(backY + size / 2 * cos));
						if (cap.Length == "openarrow".Length) cb.Stroke();
						else
						{
							cb.ClosePath();
							cb.FillStroke();
						}
						break;
					case "round":
					case "square":
						double capSize = t + 4, px = x2 - capSize / 2 * cos, py = y2 - capSize / 2 * sin;
						cb.SaveState();
						cb.SetLineWidth(1);
						if (cap.Length == "round".Length) cb.Circle((float)px, (float)py, (float)(capSize / 2));
						else cb.Rectangle((float)(px - capSize / 2), (float)(py - capSize / 2), (float)capSize, (float)capSize);
						cb.FillStroke();
						cb.RestoreState();
						break;
				}
			}

			/// <summary>
			/// A link annotation over the rectangle, classified as the program does (PdfLinkHelper): a page
			/// number goes to that page, a web address opens it, a file path or file: URI launches the file.
			/// </summary>
			void Link(int page, string url, double llx, double lly, double urx, double ury)
			{
				url = url.Trim();
				if (url == "") return;
				PdfAction action;
				switch (PdfLinkHelper.DetectLinkType(url))
				{
					case "Page":
						int target = int.Parse(url);
						if (target < 1 || target > reader.NumberOfPages)
						{
							Console.Error.WriteLine($"stamp: link to page {target} skipped, the PDF has {reader.NumberOfPages} pages");
							return;
						}
						action = PdfAction.GotoLocalPage(target, new PdfDestination(PdfDestination.FIT), stamper.Writer);
						break;
					case "URI":
						action = new PdfAction(url);
						break;
					case "File":
						action = new PdfAction();
						action.Put(PdfName.S, PdfName.Launch);
						action.Put(PdfName.F, new PdfString(url.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url, PdfObject.TEXT_UNICODE));
						break;
					default:
						return;
				}
				var annotation = new PdfAnnotation(stamper.Writer, (float)llx, (float)lly, (float)urx, (float)ury, action);
				annotation.Put(PdfName.Border, new PdfBorderArray(0, 0, 0));
				// Written and marked used first, so that AddAnnotation does not turn the unrotated /Rect by /Rotate.
				stamper.Writer.AddToBody(annotation, annotation.IndirectReference);
				annotation.SetUsed();
				stamper.AddAnnotation(annotation, page);
			}
		}
	}
}
