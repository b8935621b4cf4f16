/*
 * Pops the innermost marked-content tag on EMC; an EMC with no open tag is ignored instead of
 * throwing.
 */
using iTextSharp.text.pdf.parser;
using iTextSharp.text.pdf;
using System.Collections.Generic;

public class EmcOperator : IContentOperator
{
	private readonly Stack<string> tagStack;

	public EmcOperator(Stack<string> tagStack)
	{
		this.tagStack = tagStack;
	}

	public void Invoke(PdfContentStreamProcessor processor, PdfLiteral oper, List<PdfObject> operands)
	{
		if (tagStack.Count > 0) tagStack.Pop();
	}
}
