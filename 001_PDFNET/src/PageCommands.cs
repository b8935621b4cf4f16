namespace PDFNET
{
	public static class PageCommands
	{
		public static int Init(string[] args) => Program.NotAvailable(args);
		public static int Page(string[] args) => Program.NotAvailable(args);
		public static int MakeBlankPage(string[] args) => Program.NotAvailable(args);
	}
}
