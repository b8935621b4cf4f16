/*
 * View model for a barcode and QR maker dialog. Changing the text or the symbology first validates
 * the input into WarningMessage and then rebuilds PreviewImage. Changing the label toggle only
 * rebuilds the preview. QR images come from QRCoder, and linear codes come from BarcodeStandard
 * rendered through SkiaSharp. Each image is encoded to PNG in memory and loaded into a
 * BitmapImage. A validation warning does not stop the preview attempt; if encoding then fails, the
 * exception message is shown only when validation left no warning of its own.
 */
using System;
using System.IO;
using System.Windows;
using System.ComponentModel;
using System.Windows.Media;
using System.Drawing;
using QRCoder;
using SkiaSharp;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using System.Linq;
using MessageBox = System.Windows.MessageBox;
using Color = System.Drawing.Color;
using ImageFormat = System.Drawing.Imaging.ImageFormat;

namespace PDFNET
{
    public class BarcodeMakerViewModel : INotifyPropertyChanged
    {
        #region PropertyChanged
        /// <summary>
        /// PropertyChangedのイベント実装
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// PropertyChangedを発火する
        /// </summary>
        /// <param name="propertyName">変更のあったプロパティ名</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// プロパティの値を更新してPropertyChangedを発火する(must use the name of the property)
        /// </summary>
        /// <typeparam name="T">プロパティの型</typeparam>
        /// <param name="storage">プロパティのフィールド変数</param>
        /// <param name="value">設定しようとする値</param>
        /// <param name="propertyName">変更のあったプロパティ名</param>
        /// <returns>更新による変更があったかどうか (If it seems to be unnecessary, you can just send it false.)</returns>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // object.Equals copes with null on either side; returning false lets the setters below
            // skip validation and redraw when nothing changed.
            if (object.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            this.OnPropertyChanged(propertyName);

            return true;
        }
        #endregion
        string _warningMessage;
        public string WarningMessage
        {
            get => _warningMessage;
            set => SetProperty(ref _warningMessage, value);
        }
        string _barcodeText;
        public string BarcodeText
        {
            get => _barcodeText;
            set
            {
                // Validation must run before UpdatePreview, because the preview's error handling
                // keeps any warning already set and only falls back to the exception text when it
                // is empty.
                if (SetProperty(ref _barcodeText, value))
                {
                    ValidateInput();
                    UpdatePreview();
                }
            }
        }
        //コード体系
        public enum BarcodeKind { QR, JAN, Code39, Code128 }

        /// <summary>
        /// Code128 is the symbology the dialog opens with.
        /// </summary>
        BarcodeKind _selectedKind = BarcodeKind.Code128;//デフォルトで開くやつ

        public BarcodeKind SelectedKind
        {
            get => _selectedKind;
            set
            {
                if (SetProperty(ref _selectedKind, value))
                {
                    ValidateInput();
                    UpdatePreview();
                }
            }
        }

        //英数字を表示するかどうか
        bool _showHumanReadable = true;

        public bool ShowHumanReadable
        {
            get => _showHumanReadable;
            set
            {
                if (SetProperty(ref _showHumanReadable, value))
                {
                    UpdatePreview();
                }
            }
        }

        //コード画像のプロパティ
        ImageSource _previewImage;
        public ImageSource PreviewImage
        {
            get { return _previewImage; }
            set { SetProperty(ref _previewImage, value); }
        }

        /// <summary>
        /// The warning is cleared first so a message from a previous kind or text does not linger.
        /// QR has no case, so any text is accepted for it. For example, "12A" under JAN gives the
        /// digits-only warning.
        /// </summary>
        void ValidateInput()
        {
            WarningMessage = "";
            if (string.IsNullOrEmpty(BarcodeText))
            {
                return;
            }

            switch (SelectedKind)
            {
                //数字のみ
                case BarcodeKind.JAN:
                    if (BarcodeText.All(char.IsDigit) == false)
                    {
                        WarningMessage = $"JANコードは数字のみ使用できます。";
                        return;
                    }
                    break;
                case BarcodeKind.Code39:
                    // Only uppercase letters are listed, so "abc" under Code39 is rejected while
                    // "ABC" passes.
                    if (BarcodeText.All(c => "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-. $/+%".Contains(c)) == false)
                    {
                        WarningMessage = $"Code39で使用できる文字は A-Z, 0-9, -, ., $, /, +, %, SPACE です。";
                        return;
                    }
                    break;
                case BarcodeKind.Code128:
                    // Any character above 127, such as kana or kanji, fails this check.
                    if (BarcodeText.All(c => c <= 0x7F) == false)
                    {
                        WarningMessage = $"Code128ではASCII文字のみ使用できます（漢字・ひらがな・カタカナは使用不可）。";
                        return;
                    }
                    break;
            }
        }
        void UpdatePreview()
        {
            // Whitespace-only text clears the preview even though validation, which tests only for
            // null or empty, may have accepted it; for example, "   " passes the Code39 check.
            if (string.IsNullOrWhiteSpace(BarcodeText))
            {
                PreviewImage = null;
                return;
            }
            try
            {
                switch (SelectedKind)
                {
                    case BarcodeKind.QR:
                        PreviewImage = GenerateQr(BarcodeText);
                        break;

                    case BarcodeKind.JAN:
                        PreviewImage = GenerateBarcodeImage(BarcodeText, ShowHumanReadable, BarcodeStandard.Type.Ean13);
                        break;

                    case BarcodeKind.Code39:
                        PreviewImage = GenerateBarcodeImage(BarcodeText, ShowHumanReadable, BarcodeStandard.Type.Code39);
                        break;

                    // Code128 falls here and uses GenerateBarcodeImage's default type; QR is
                    // handled above.
                    default:
                        PreviewImage = GenerateBarcodeImage(BarcodeText, ShowHumanReadable);
                        break;
                }
            }
            catch (ArgumentException ex)
            {
                // Text the symbology can't encode (e.g. a JAN that isn't 12 or 13 digits) gives no preview.
                PreviewImage = null;
                // A message already set by ValidateInput is kept, because it is more specific than
                // the library's. Exceptions other than ArgumentException are not caught and leave
                // the setter.
                if (string.IsNullOrEmpty(WarningMessage))
                {
                    WarningMessage = ex.Message;
                }
            }
        }
        ImageSource GenerateQr(string text)
        {
            var gen = new QRCodeGenerator();
            // ECC level Q is used, and GetGraphic(10) draws each QR module as 10 pixels.
            var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.Q);

            using var bmp = new QRCode(data).GetGraphic(10);

            using var ms = new MemoryStream();
            bmp.Save(ms, ImageFormat.Png);
            // The stream is rewound so BitmapImage reads the PNG from its start.
            ms.Position = 0;

            var image = new BitmapImage();
            image.BeginInit();
            image.StreamSource = ms;
            // OnLoad makes the image decode the whole stream inside EndInit, so the stream can be
            // disposed when the method returns without emptying the image.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            return image;
        }
        /// <summary>
        /// Draws black bars on white at 300×120 pixels, with a text label under the bars when
        /// showText is true. Callers that omit the type get Code128.
        /// </summary>
        public ImageSource GenerateBarcodeImage(string text, bool showText, BarcodeStandard.Type barcodeType = BarcodeStandard.Type.Code128)
        {
            //バーコードを図示
            var barcode = new BarcodeStandard.Barcode() { IncludeLabel = showText };
            using SKImage barcodeImg = barcode.Encode(barcodeType, text, SKColors.Black, SKColors.White, 300, 120);

            //ビットマップの射出
            using var memoryStream = new MemoryStream();
            // The PNG bytes are copied into the memory stream and the native SKData is released
            // right away.
            using (SKData encoded = barcodeImg.Encode(SKEncodedImageFormat.Png, 100))
            {
                encoded.SaveTo(memoryStream);
            }
            // The stream is rewound before loading; OnLoad again lets the using dispose it safely
            // after EndInit.
            memoryStream.Position = 0;
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.StreamSource = memoryStream;
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();

            return bitmapImage;
        }
    }
}
