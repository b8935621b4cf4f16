/*
 * Handles marked-content begin operators by pushing the tag name, without its leading slash, onto
 * a stack it shares with EmcOperator.
 */
using iTextSharp.text.pdf.parser;
using iTextSharp.text.pdf;
using System.Collections.Generic;

public class BdcOperator : IContentOperator
{
	private readonly Stack<string> tagStack;

	public BdcOperator(Stack<string> tagStack)
	{
		this.tagStack = tagStack;
	}

	public void Invoke(PdfContentStreamProcessor processor, PdfLiteral oper, List<PdfObject> operands)
	{
		if (operands[0] is PdfName tag)
		{
			tagStack.Push(tag.ToString().TrimStart('/'));
		}
	}
}
