namespace PDFNET
{
	public static class DocumentCommands
	{
		public static int Merge(string[] args) => Program.NotAvailable(args);
		public static int Paging(string[] args) => Program.NotAvailable(args);
		public static int TwoInOne(string[] args) => Program.NotAvailable(args);
		public static int ImageOnly(string[] args) => Program.NotAvailable(args);
	}
}
