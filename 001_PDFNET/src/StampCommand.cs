namespace PDFNET
{
	public static class StampCommand
	{
		public static int Run(string[] args) => Program.NotAvailable(args);
	}
}
