namespace PDFNET
{
	public static class TextCommands
	{
		public static int GetText(string[] args) => Program.NotAvailable(args);
		public static int GetTagText(string[] args) => Program.NotAvailable(args);
	}
}
