using System.Windows;
using System.Windows.Media;

namespace PDFNET
{
    /// <summary>
    /// テキスト入力ダイアログ (wordWindow) の値。mainViewModel.WordVM として全ダイアログで共有する。
    /// </summary>
    public class WordsControlViewModel : ViewModelBase
    {
        public event Action<string>? TextContentChanged;
        public event Action<double>? LineSpacingChanged;

        private string _textContent = "";
        public string TextContent
        {
            get => _textContent;
            set
            {
                if (SetProperty(ref _textContent, value))
                    TextContentChanged?.Invoke(value);
            }
        }

        private double _lineSpacing = 1.0;
        public double LineSpacing
        {
            get => _lineSpacing;
            set
            {
                if (SetProperty(ref _lineSpacing, value))
                    LineSpacingChanged?.Invoke(value);
            }
        }

        private string _fieldName = "";
        public string FieldName { get => _fieldName; set => SetProperty(ref _fieldName, value); }

        private string _linkText = "";
        public string linkText { get => _linkText; set => SetProperty(ref _linkText, value); }

        // フォントサイズ (pt)
        private double _selectedFontSize = 10.0;
        public double SelectedFontSize { get => _selectedFontSize; set => SetProperty(ref _selectedFontSize, value); }
        public double FontSize => SelectedFontSize;

        private string _selectedPdfFont = "Meiryo";
        public string SelectedPdfFont { get => _selectedPdfFont; set => SetProperty(ref _selectedPdfFont, value); }
        public FontFamily FontFamily => new FontFamily(string.IsNullOrEmpty(SelectedPdfFont) ? "Meiryo" : SelectedPdfFont);

        private bool _isBold;
        public bool IsBold { get => _isBold; set => SetProperty(ref _isBold, value); }
        private bool _isItalic;
        public bool IsItalic { get => _isItalic; set => SetProperty(ref _isItalic, value); }
        private bool _isUnderline;
        public bool IsUnderline { get => _isUnderline; set => SetProperty(ref _isUnderline, value); }

        public FontWeight FontWeight => IsBold ? FontWeights.Bold : FontWeights.Normal;
        public FontStyle FontStyle => IsItalic ? FontStyles.Italic : FontStyles.Normal;
        public TextDecorationCollection? TextBoxTextDecorations => IsUnderline ? TextDecorations.Underline : null;

        // 色は 0xAARRGGBB
        private int _foregroundColorVM = unchecked((int)0xFF000000);
        public int ForegroundColorVM { get => _foregroundColorVM; set => SetProperty(ref _foregroundColorVM, value); }
        private int _backgroundColorVM;
        public int BackgroundColorVM { get => _backgroundColorVM; set => SetProperty(ref _backgroundColorVM, value); }

        public SolidColorBrush ForegroundBrush => ToBrush(ForegroundColorVM);
        public SolidColorBrush BackgroundBrush => ToBrush(BackgroundColorVM);

        private bool _isBackgroundTransparent = true;
        public bool IsBackgroundTransparent { get => _isBackgroundTransparent; set => SetProperty(ref _isBackgroundTransparent, value); }

        private int _issueCount = 1;
        public int IssueCount { get => _issueCount; set => SetProperty(ref _issueCount, value); }

        public bool IsAutoNumberTemplateEnabled { get; set; }
        public bool IsAutoNumberChecked { get; set; }
        public bool IsLicensed { get; set; }

        // 配置位置 (mm)
        public double PosX { get; set; }
        public double PosY { get; set; }

        private static SolidColorBrush ToBrush(int argb)
        {
            return new SolidColorBrush(Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb));
        }
    }
}
