// Stand-in for iText 5's iTextSharp.text.pdf.parser namespace, written for this project: runs a content
// stream with the iTextSharp.LGPLv2.Core port's PdfContentParser and reports its text to a listener.
using System;
using System.Collections.Generic;
using System.Text;

namespace iTextSharp.text.pdf.parser
{
	/// <summary>
	/// Runs a page's content stream: keeps the graphics and text state (q/Q, cm, BT/ET, Tf, Tm, Td, TD,
	/// T*, TL, Tc, Tw, Tz, Ts), follows form XObjects, gives the listener each text-showing operator
	/// (Tj, TJ, ', ") with its text and baseline start, and hands registered operators (such as BMC, BDC,
	/// EMC) to their IContentOperator.
	/// </summary>
	public class PdfContentStreamProcessor
	{
		private readonly IRenderListener listener;
		private readonly Dictionary<string, IContentOperator> operators = new Dictionary<string, IContentOperator>();
		private readonly Dictionary<PdfDictionary, ParserFont> fonts = new Dictionary<PdfDictionary, ParserFont>();
		private readonly Stack<GraphicsState> states = new Stack<GraphicsState>();
		private GraphicsState state = new GraphicsState();
		private PdfDictionary resources;
		private Matrix textMatrix = Matrix.Identity;
		private Matrix lineMatrix = Matrix.Identity;

		public PdfContentStreamProcessor(IRenderListener listener)
		{
			this.listener = listener;
		}

		/// <summary>
		/// Overwrites any operator already registered under the name and returns nothing, where
		/// iText 5 returns the operator it replaces.
		/// </summary>
		public void RegisterContentOperator(string operatorString, IContentOperator oper)
		{
			operators[operatorString] = oper;
		}

		public void ProcessContent(byte[] contentBytes, PdfDictionary resources)
		{
			var outer = this.resources;
			this.resources = resources;
			var parser = new PdfContentParser(new PrTokeniser(new RandomAccessFileOrArray(contentBytes)));
			var operands = new List<PdfObject>();
			while (parser.Parse(operands).Count > 0)
			{
				var oper = (PdfLiteral)operands[operands.Count - 1];
				string name = oper.ToString();
				// Inline image data after ID is skipped here and never reaches the listener's
				// RenderImage, which iText 5 calls for inline images.
				if (operators.TryGetValue(name, out var registered)) registered.Invoke(this, oper, operands);
				else if (name == "ID") SkipInlineImage(parser.GetTokeniser());
				else Invoke(name, operands);
			}
			this.resources = outer;
		}

		private void Invoke(string name, List<PdfObject> operands)
		{
			switch (name)
			{
				case "q": states.Push(state.Clone()); break;
				case "Q": if (states.Count > 0) state = states.Pop(); break;
				case "cm": state.Ctm = MatrixOf(operands, 0).Multiply(state.Ctm); break;
				case "BT":
					textMatrix = lineMatrix = Matrix.Identity;
					listener.BeginTextBlock();
					break;
				case "ET": listener.EndTextBlock(); break;
				case "Tf":
					state.Font = Font(resources?.GetAsDict(PdfName.Font)?.GetAsDict((PdfName)operands[0]));
					state.FontSize = Number(operands, 1);
					break;
				case "Tc": state.CharSpacing = Number(operands, 0); break;
				case "Tw": state.WordSpacing = Number(operands, 0); break;
				case "Tz": state.Scaling = Number(operands, 0) / 100f; break;
				case "TL": state.Leading = Number(operands, 0); break;
				case "Ts": state.Rise = Number(operands, 0); break;
				case "Td": MoveLine(Number(operands, 0), Number(operands, 1)); break;
				case "TD":
					state.Leading = -Number(operands, 1);
					MoveLine(Number(operands, 0), Number(operands, 1));
					break;
				case "Tm": textMatrix = lineMatrix = MatrixOf(operands, 0); break;
				case "T*": MoveLine(0, -state.Leading); break;
				case "Tj":
				case "TJ": Show(operands[0]); break;
				case "'":
					MoveLine(0, -state.Leading);
					Show(operands[0]);
					break;
				case "\"":
					state.WordSpacing = Number(operands, 0);
					state.CharSpacing = Number(operands, 1);
					MoveLine(0, -state.Leading);
					Show(operands[2]);
					break;
				// Only form XObjects are followed; image XObjects are passed over without a
				// RenderImage call, unlike iText 5, which reports each one.
				case "Do": FormXObject((PdfName)operands[0]); break;
			}
		}

		private void MoveLine(float tx, float ty)
		{
			lineMatrix = new Matrix(1, 0, 0, 1, tx, ty).Multiply(lineMatrix);
			textMatrix = lineMatrix;
		}

		// One render info per operator: the text of all its strings, the baseline where it starts.
		private void Show(PdfObject operand)
		{
			var start = new Matrix(1, 0, 0, 1, 0, state.Rise).Multiply(textMatrix).Multiply(state.Ctm);
			var text = new StringBuilder();
			var items = operand is PdfArray array ? array.ArrayList : new List<PdfObject> { operand };
			foreach (var item in items)
			{
				if (item is PdfNumber adjust)
					Advance(-adjust.FloatValue / 1000f * state.FontSize * state.Scaling);
				else if (item is PdfString s && state.Font != null)
				{
					byte[] bytes = s.GetBytes();
					int step = state.Font.TwoByte ? 2 : 1;
					for (int i = 0; i + step <= bytes.Length; i += step)
					{
						int code = step == 2 ? (bytes[i] << 8) | bytes[i + 1] : bytes[i];
						text.Append(state.Font.Text(code));
						float spacing = state.CharSpacing + (step == 1 && code == 32 ? state.WordSpacing : 0);
						Advance((state.Font.Width(code) / 1000f * state.FontSize + spacing) * state.Scaling);
					}
				}
			}
			listener.RenderText(new TextRenderInfo(text.ToString(), new Vector(start.E, start.F)));
		}

		private void Advance(float tx)
		{
			textMatrix = new Matrix(1, 0, 0, 1, tx, 0).Multiply(textMatrix);
		}

		private void FormXObject(PdfName name)
		{
			var xobject = resources?.GetAsDict(PdfName.Xobject)?.Get(name);
			if (!(PdfReader.GetPdfObject(xobject) is PrStream form) || !PdfName.Form.Equals(form.GetAsName(PdfName.Subtype)))
				return;
			states.Push(state.Clone());
			var matrix = form.GetAsArray(PdfName.Matrix);
			if (matrix != null) state.Ctm = MatrixOf(matrix.ArrayList, 0).Multiply(state.Ctm);
			ProcessContent(PdfReader.GetStreamBytes(form), form.GetAsDict(PdfName.Resources) ?? resources);
			state = states.Pop();
		}

		// Inline image data after ID runs up to "EI" standing between white-space.
		private static void SkipInlineImage(PrTokeniser tokeniser)
		{
			int before = ' ', last = tokeniser.Read(), c;
			while ((c = tokeniser.Read()) != -1)
			{
				if (PrTokeniser.IsWhitespace(before) && last == 'E' && c == 'I')
				{
					int after = tokeniser.Read();
					if (after == -1 || PrTokeniser.IsWhitespace(after)) return;
					tokeniser.BackOnePosition(after);
				}
				before = last;
				last = c;
			}
		}

		private ParserFont Font(PdfDictionary font)
		{
			if (font == null) return null;
			if (!fonts.TryGetValue(font, out var parsed)) fonts[font] = parsed = new ParserFont(font);
			return parsed;
		}

		private static float Number(IList<PdfObject> operands, int index) => ((PdfNumber)operands[index]).FloatValue;

		private static Matrix MatrixOf(IList<PdfObject> operands, int index) => new Matrix(
			Number(operands, index), Number(operands, index + 1), Number(operands, index + 2),
			Number(operands, index + 3), Number(operands, index + 4), Number(operands, index + 5));

		private class GraphicsState
		{
			public Matrix Ctm = Matrix.Identity;
			public ParserFont Font;
			public float FontSize, CharSpacing, WordSpacing, Leading, Rise;
			public float Scaling = 1;

			public GraphicsState Clone() => (GraphicsState)MemberwiseClone();
		}

		/// <summary>
		/// [a b 0; c d 0; e f 1], applied to row vectors: p' = p × M.
		/// </summary>
		private readonly struct Matrix
		{
			public static readonly Matrix Identity = new Matrix(1, 0, 0, 1, 0, 0);
			public readonly float A, B, C, D, E, F;

			public Matrix(float a, float b, float c, float d, float e, float f)
			{
				A = a; B = b; C = c; D = d; E = e; F = f;
			}

			public Matrix Multiply(Matrix m) => new Matrix(
				A * m.A + B * m.C, A * m.B + B * m.D,
				C * m.A + D * m.C, C * m.B + D * m.D,
				E * m.A + F * m.C + m.E, E * m.B + F * m.D + m.F);
		}
	}
}
