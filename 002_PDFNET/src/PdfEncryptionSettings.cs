namespace PDFNET
{
    /// <summary>
    /// 暗号化プリセット。Permissions は PDF の許可ビット、EncryptionType は 2 = AES-128、3 = AES-256。
    /// </summary>
    public class PdfEncryptionSettings
    {
        public string Name { get; set; } = "";
        public string UserPassword { get; set; } = "";
        public string OwnerPassword { get; set; } = "";
        public int Permissions { get; set; }
        public int EncryptionType { get; set; }
    }
}
