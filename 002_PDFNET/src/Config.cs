using System.IO;

namespace PDFNET
{
    /// <summary>
    /// 設定値。ライセンスファイルはマイドキュメントに置く (PC 別のものが優先)。
    /// </summary>
    public static class Config
    {
        /// <summary>
        /// プログラムの隣にある Worker (ビルド時にコピーされる)。
        /// </summary>
        public static readonly string workerPath = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "PDFNETWorker.exe" : "PDFNETWorker");

        /// <summary>
        /// 共通のライセンスファイル (読むだけ)。1行目がライセンスキー。
        /// </summary>
        public static readonly string license_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "pdfnet_license.txt");

        /// <summary>
        /// PC 別のライセンスファイル。登録・購入時に書き込まれ、1行目がライセンスキー。
        /// </summary>
        public static readonly string pclicense_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"pdfnet_license_{Environment.MachineName}.txt");

        /// <summary>
        /// 文字認識 (OCR) サービスのアドレス。コードに記載がないため、環境変数 PDFNET_OCR_URL で指定する (既定はこのマシン)。
        /// </summary>
        public static readonly string ocrServiceUrl = Environment.GetEnvironmentVariable("PDFNET_OCR_URL") ?? "http://localhost:5000/ocr";
    }
}
