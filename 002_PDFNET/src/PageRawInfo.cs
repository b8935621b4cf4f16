using Newtonsoft.Json;

namespace PDFNET
{
    /// <summary>
    /// 1ページ分の情報。Worker の pdf2png-page が JSON で書き、paging / imageonly へはこの一覧を渡す。
    /// ページ一覧と表示がバインドするので、並べ替え・回転・描画で変わる項目は変更を通知する。
    /// </summary>
    public class PageRawInfo : ViewModelBase
    {
        private int _pageNumber;
        public int PageNumber
        {
            get => _pageNumber;
            set => SetProperty(ref _pageNumber, value);
        }

        /// <summary>
        /// edit_temp_d.pdf の中のページ番号 (1-based)。
        /// </summary>
        public int OriginalPageNumber { get; set; }

        private int _rotation;
        public int Rotation
        {
            get => _rotation;
            set => SetProperty(ref _rotation, value);
        }

        public double WidthPt { get; set; }
        public double HeightPt { get; set; }

        private string? _imagePath;
        /// <summary>
        /// PNG の絶対パス。null はまだ描画していないページ。
        /// </summary>
        public string? ImagePath
        {
            get => _imagePath;
            set => SetProperty(ref _imagePath, value);
        }

        public string? Error { get; set; }

        public bool SourceClearOption { get; set; }
        public bool ConverterClearOption { get; set; }

        // 72dpi換算した横幅・高さ
        [JsonIgnore]
        public double PageWidthW => WidthPt;
        [JsonIgnore]
        public double PageHeightH => HeightPt;

        // PNG のピクセルサイズ
        [JsonIgnore]
        public int ImageWidth => new OcrService().getPDFpixelsize(this).Item1;
        [JsonIgnore]
        public int ImageHeight => new OcrService().getPDFpixelsize(this).Item2;
    }

    /// <summary>
    /// makeblankpage が標準出力に書く結果。
    /// </summary>
    public class WorkerResult
    {
        public List<PageRawInfo> PageInfo { get; set; } = new List<PageRawInfo>();
    }
}
