/*
 * Holds two pairs of display flags for an OCR page, one for paper orientation and one for text
 * direction. Each pair shares one backing field: IsPaperLandscape and IsVerticalText are
 * negations, and their setters go through the primary setters. Those setters raise PropertyChanged
 * for both names of the pair, but only when the value actually changes. The two Set...FromOcr
 * methods ask a new OcrService to detect orientation or reading direction from OCR JSON and write
 * the answer into the flags. PhysicalRotateAngle and IsTextVertical are read-only views derived
 * from them.
 */
using Newtonsoft.Json.Linq;
using System.ComponentModel;

namespace PDFNET
{
    public class OcrSettingsViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        private bool _isPaperPortrait = true;
        private bool _isHorizontalText = true;

        protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Unlike the flag setters, the ExtractRateLines setter raises PropertyChanged on every
        /// assignment, even when the text is unchanged.
        /// </summary>
        string _extractRateLines;

        public string ExtractRateLines
        {
            get => _extractRateLines;
            set
            {
                _extractRateLines = value;
                OnPropertyChanged(nameof(ExtractRateLines));
            }
        }

        /// <summary>
        /// OCR 画像を論理的に縦長として扱うか（表示用スイッチ）
        /// true = 縦長（Portrait）/ false = 横長（Landscape）
        /// </summary>
        public bool IsPaperPortrait
        {
            get => _isPaperPortrait;
            set
            {
                // The equality check means that assigning the current value raises no
                // notification.
                if (_isPaperPortrait != value)
                {
                    _isPaperPortrait = value;
                    OnPropertyChanged(nameof(IsPaperPortrait));
                    // IsPaperLandscape has no field of its own, so its change has to be announced
                    // here for bindings on it to refresh.
                    OnPropertyChanged(nameof(IsPaperLandscape));
                }
            }
        }

        public bool IsPaperLandscape
        {
            get => !_isPaperPortrait;
            // Setting false makes IsPaperPortrait true; for example, IsPaperLandscape = false
            // selects portrait, and the notifications come from the IsPaperPortrait setter.
            set => IsPaperPortrait = !value;
        }

        /// <summary>
        /// 画面表示上「テキストが横向き」をターゲットにするフラグ
        /// </summary>
        public bool IsHorizontalText
        {
            get => _isHorizontalText;
            set
            {
                if (_isHorizontalText != value)
                {
                    _isHorizontalText = value;
                    OnPropertyChanged(nameof(IsHorizontalText));
                    OnPropertyChanged(nameof(IsVerticalText));
                }
            }
        }

        public bool IsVerticalText
        {
            get => !_isHorizontalText;
            set => IsHorizontalText = !value;
        }

        /// <summary>
        /// OCR 画像を「縦長にするための」物理回転角度（0 or 90 のみ）
        /// - Portrait → 0度
        /// - Landscape → 90度
        /// </summary>
        public int PhysicalRotateAngle
        {
            // Computed on each read from IsPaperPortrait; no PropertyChanged is raised under this
            // name.
            get
            {
                // 縦長扱いにするために必要な回転量だけを返す
                return IsPaperPortrait ? 0 : 90;
            }
        }

        /// <summary>
        /// Same value as IsVerticalText, read on demand; no PropertyChanged is raised under this
        /// name either.
        /// </summary>
        public bool IsTextVertical => IsVerticalText;

        /// <summary>
        /// OCR JSON から「紙の向き」を推定して IsPaperPortrait を設定する
        /// - 原稿が横向きの場合は「Landscape になるように」する
        /// - 最終表示は「縦長」に見えるように UI 側で回転します
        /// </summary>
        public void SetPaperOrientationFromOcr(string json)
        {
            // A fresh OcrService is created per call, so nothing carries over between detections.
            var svc = new OcrService();
            bool? detectedIsPortrait = svc.DetectPageOrientationIsPortrait(json);

            if (detectedIsPortrait == null)
            {
                // Angle の値が不正な場合は、Portrait（縦長／90°回転済み原稿）を既定値として採用する
                IsPaperPortrait = true;
                return;
            }

            if (detectedIsPortrait.Value)
            {
                // もともと縦長 → Portrait のまま（回す必要なし）
                IsPaperPortrait = true;
            }
            else
            {
                // もともと横長 → Landscape（表示上 90° 回して Portrait にしたい）
                IsPaperLandscape = true;
            }
        }

        public void SetReadingFlowFromOcr(string json, PageRawInfo pageinfo)
        {
            var svc = new OcrService();
            // The detector also receives the page info, unlike the orientation check, which uses
            // the JSON alone.
            bool? isVertical = svc.DetectIsVerticalByJson(json, pageinfo);

            // Only an explicit true selects vertical text; both false and null (nothing detected)
            // fall through to horizontal.
            if (isVertical == true)
            {
                IsVerticalText = true;
            }
            else
            {
                IsHorizontalText = true;
            }
        }

    }
}
