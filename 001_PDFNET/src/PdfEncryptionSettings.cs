namespace PDFNET
{
	/// <summary>
	/// One preset of the program's encryption presets file (EncryptWindow).
	/// </summary>
	public class PdfEncryptionSettings
	{
		public string Name { get; set; }
		public string UserPassword { get; set; }
		public string OwnerPassword { get; set; }
		public int Permissions { get; set; }
		public int EncryptionType { get; set; }
	}
}
