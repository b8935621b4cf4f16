/*
 * Dialog that previews one OCR result three ways (words, lines, content) and lets the user pick
 * which one to use. The constructor makes an OcrSettingsViewModel the DataContext and lets it
 * detect paper orientation and text direction from the JSON. It then stores the user angle and
 * calls makePreview, which loads three tables through OcrService, fills each text panel and draws
 * each canvas. The rotate button adds 90 to RotateByUser and rebuilds every preview from the
 * stored JSON. OK records the chosen OcrMode in SelectedMode and closes with DialogResult true.
 */
using Newtonsoft.Json.Linq;
using System.Data;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using static PDFNET.ocrSelectWindow;
using static System.Net.Mime.MediaTypeNames;
using Image = System.Windows.Controls.Image;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace PDFNET
{
    public partial class ocrSelectWindow : Window
    {
        public bool IsLicensed = false;
        public enum OcrMode
        {
            Content,
            Lines,
            Words,
            None
        }

        // 紙・テキストの向きを保持する VM（XAML の DataContext にバインドする想定）
        private OcrSettingsViewModel ocrSettingsViewModel;
        /// <summary>
        /// Degrees of user rotation, seeded by the constructor's angle and raised by 90 per rotate
        /// click with no wrap, so 270 becomes 360. It is passed to the word and line loaders and to
        /// RotateBitmap.
        /// </summary>
        private int RotateByUser = 0;
        /// <summary>
        /// Set only by OkButton_Click; if the dialog closes another way, it keeps the enum default,
        /// Content.
        /// </summary>
        public ocrSelectWindow.OcrMode SelectedMode { get; private set; }

        private void makePreview(string json, PageRawInfo pageinfo)
        {
            OcrService ocrService = new OcrService();
            string preview = "";

            bool isPortrait = true;
            // isVerticalText is set false when the view model reports vertical text, so the
            // loaders receive the inverse of IsVerticalText; for example, vertical text passes
            // false.
            bool isVerticalText = true;

            if (ocrSettingsViewModel.IsPaperLandscape)
            {
                isPortrait = false;
            }
            if (ocrSettingsViewModel.IsVerticalText)
            {
                isVerticalText = false;
            }
            var foreBrush = System.Windows.Media.Brushes.Transparent;
            var backBrush = System.Windows.Media.Brushes.Transparent;

            dataTableWord = ocrService.LoadOcrJson_Words(json, pageinfo, isPortrait, isVerticalText, RotateByUser, foreBrush, backBrush);

            foreach (System.Data.DataRow row in dataTableWord.Rows)
            {
                // Each preview panel lists the Text column with one row per line, joined with
                // CRLF.
                preview = preview + row["Text"].ToString() + "\r\n";
            }
            WordsText.Text = preview;

            DrawCanvas(WordsCanvas, dataTableWord, pageinfo, isPortrait);

            string preview2 = "";
            dataTableLine = ocrService.LoadOcrJson_LINE(json, pageinfo, isPortrait, isVerticalText, RotateByUser, foreBrush, backBrush);
            foreach (System.Data.DataRow row in dataTableLine.Rows)
            {
                preview2 = preview2 + row["Text"].ToString() + "\r\n";
            }
            LinesText.Text = preview2;

            DrawCanvas(LinesCanvas, dataTableLine, pageinfo, isPortrait);

            // 抽出率を計算
            BuildExtractRate(dataTableWord, dataTableLine);

            // Only the word and line tables feed the rate; the content table is loaded afterwards.
            ocrSettingsViewModel.ExtractRateLines = BuildExtractRate(dataTableWord, dataTableLine);

            string preview3 = "";

            // The content loader gets neither orientation nor RotateByUser, unlike the word and
            // line loaders, yet its canvas is still drawn with isPortrait.
            dataTableContent = ocrService.LoadOcrJson_CONTENT(json, pageinfo, foreBrush, backBrush);

            foreach (System.Data.DataRow row in dataTableContent.Rows)
            {
                preview3 = preview3 + row["Text"].ToString() + "\r\n";
            }
            ContentText.Text = preview3;

            DrawCanvas(ContentCanvas, dataTableContent, pageinfo, isPortrait);
        }

        /// <summary>
        /// These tables are public and replaced on each makePreview run, so they hold the latest
        /// rotation's results when the dialog closes.
        /// </summary>
        public DataSet1.DataTableTextPlacementDataTable dataTableWord = new DataSet1.DataTableTextPlacementDataTable();
        public DataSet1.DataTableTextPlacementDataTable dataTableLine = new DataSet1.DataTableTextPlacementDataTable();
        public DataSet1.DataTableTextPlacementDataTable dataTableContent = new DataSet1.DataTableTextPlacementDataTable();

        /// <summary>
        /// Holds the JSON from the constructor; the rotate button rebuilds the previews from it.
        /// </summary>
        public string EditedJson = "";

        private PageRawInfo _pageinfo = new PageRawInfo();
        public ocrSelectWindow(string json, PageRawInfo pageinfo, bool isLicensed, int angle)
        {
            InitializeComponent();
            ocrSettingsViewModel = new OcrSettingsViewModel();
            DataContext = ocrSettingsViewModel;
            EditedJson = json;
            _pageinfo = pageinfo;
            IsLicensed = isLicensed;
            // Orientation, reading flow and RotateByUser must all be set before makePreview, which
            // reads IsPaperLandscape, IsVerticalText and the angle.
            ocrSettingsViewModel.SetPaperOrientationFromOcr(json);
            ocrSettingsViewModel.SetReadingFlowFromOcr(json, pageinfo);
            RotateByUser = angle;
            makePreview(json, pageinfo);
        }

        /// <summary>
        /// 座標ファイルと、行ファイルの認識行数チェックから単語の抽出率を求める
        /// Word:LINE → Content:LINE
        /// </summary>
        /// <param name="words"></param>
        /// <param name="lines"></param>
        /// <returns></returns>
        private string BuildExtractRate(DataTable words, DataTable lines)
        {
            // Rate = lines / words × 100, rounded by F0; for example, 40 word rows and 10 line
            // rows give 25%. With no words, the zero label is returned instead of dividing.
            int wordsCount = words.Rows.Count;
            int linesCount = lines.Rows.Count;

            if (wordsCount == 0)
            {
                return "抽出率：0%";
            }
            else
            {
                double Rate = (double)linesCount / (double)wordsCount * 100;
                return $"有効性：{Rate:F0}%";
            }
        }

        public static BitmapSource RotateBitmap(BitmapSource src, int angle)
        {
            // TransformedBitmap with a RotateTransform accepts only right-angle rotations, so the
            // angle must be a multiple of 90.
            return new TransformedBitmap(src, new System.Windows.Media.RotateTransform(angle));
        }

        private void DrawCanvas(System.Windows.Controls.Canvas canvas, DataSet1.DataTableTextPlacementDataTable datatable, PageRawInfo pageInfo, bool isPortrait)
        {
            var bmpPagePath = pageInfo.ImagePath;
            BitmapImage pageBmp = new BitmapImage();

            //画像（PDFから作成したPNGファイル）の取り込み
            pageBmp.BeginInit();
            // OnLoad reads the whole file at EndInit, so the file is not held open, and Freeze
            // makes the bitmap read-only.
            pageBmp.CacheOption = BitmapCacheOption.OnLoad;
            pageBmp.UriSource = new Uri(bmpPagePath);
            pageBmp.EndInit();
            pageBmp.Freeze();


            int pw = pageBmp.PixelWidth;
            int ph = pageBmp.PixelHeight;

            // Dividing both sides by the longer pixel side fits the image in the canvas at its
            // aspect ratio; on a 400×400 canvas, a 1000×1400 page becomes about 286×400.
            int max = Math.Max(pw, ph);

            var img = new Image
            {
                Source = pageBmp,
                Width = canvas.Width * pw / max,
                Height = canvas.Height * ph / max
            };

            Double cw = img.Width;
            Double ch = img.Height;

            // The overlay uses the image's long side as its height for portrait and as its width
            // for landscape, so 286×400 gives cw 286, ch 400 or cw 400, ch 286.
            if (isPortrait == true)
            {
                ch = Math.Max(img.Height, img.Width);
                cw = Math.Min(img.Height, img.Width);
            }
            else
            {
                cw = Math.Max(img.Height, img.Width);
                ch = Math.Min(img.Height, img.Width);
            }

            // Clearing first makes a rerun after rotation replace the previous drawing instead of
            // stacking on it.
            canvas.Children.Clear();

            var rotationRoot = new System.Windows.Controls.Canvas
            {
                Width = img.Width,
                Height = img.Height,
                Background = Brushes.Transparent,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
            };

            var rotationCanvas = new System.Windows.Controls.Canvas
            {
                Width = cw,
                Height = ch,
                Background = Brushes.Transparent
            };


            // The image layer is added before the rectangle layer, so the rectangles draw on top.
            canvas.Children.Add(rotationRoot);
            canvas.Children.Add(rotationCanvas);

            double rectWidth = cw;
            double rectHeight = ch;

            
            double x = (canvas.Width - img.Width) / 2;
            double y = (canvas.Height - img.Height) / 2;

            Canvas.SetLeft(img, 0);
            Canvas.SetTop(img, 0);

            var rotationTextRoot = new System.Windows.Controls.Canvas
            {
                Width = canvas.Width,
                Height = canvas.Height,
                Background = Brushes.Transparent,
                RenderTransformOrigin = new System.Windows.Point(0.5, 0.5)
            };

            //矩形の表示
            
                    foreach (DataSet1.DataTableTextPlacementRow row in datatable.Rows)
                    {
                        // Positions and sizes are multiplied by cw and ch below, so they are read
                        // as fractions of the overlay. For rows at 90 or 270 degrees the box is
                        // swapped and turned, so Left 0.2, Top 0.3 becomes leftTmp 0.3, topTmp
                        // 0.8.
                        short rotation_row = row.Rotation;

                        float dWidth = (float)row.Width;
                        float dHeight = (float)row.Height;

                        double rectWidthTmp = dWidth;
                        double rectHeightTmp = dHeight;
                        float leftTmp = row.Left;
                        float topTmp = row.Top;

                        double left = 0;
                        double top = 0;
                        
                        if (rotation_row % 180 != 0)
                        {
                            rectWidthTmp = dHeight;
                            rectHeightTmp = dWidth;
                            leftTmp = row.Top;
                            topTmp = 1 - row.Left;
                        }

            Rectangle rect = new Rectangle
            {
                Width = rectWidth * rectWidthTmp,
                Height = rectHeight * rectHeightTmp,
                Stroke = new SolidColorBrush(Color.FromArgb(128, 255, 0, 0)),
                StrokeThickness = 1
            };

            
            // Left and Top are taken as the box centre, so half the box size is subtracted before
            // scaling. With cw 286, leftTmp 0.5 and width 0.2, the left edge lands at 286 × 0.4 ≈
            // 114.
            left = rectWidth * (leftTmp - rectWidthTmp / 2);
            top = rectHeight * (topTmp - rectHeightTmp / 2);

            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, top);

            rotationCanvas.Children.Add(rect);

                    }

            double canvasOffsetX = canvas.Width / 2;
            double ImageOffsetX = img.Width / 2;
            double canvasOffsetY = canvas.Height / 2;
            double ImageOffsetY = img.Height / 2;

            Canvas.SetLeft(rotationTextRoot, 0);
            Canvas.SetTop(rotationTextRoot, 0);
            rotationCanvas.Children.Add(rotationTextRoot);

            // Only the bitmap turns with RotateByUser, not the overlay. Its size is recomputed
            // from the rotated pixels against the unrotated long side, so a 90° turn of 1000×1400
            // gives about 400×286. The first Image object above only supplied sizes; this one is
            // what goes on screen.
            BitmapSource rotated = RotateBitmap(pageBmp, RotateByUser);

            img = new Image
            {
                Source = rotated,
                Width = canvas.Width * rotated.PixelWidth / max,
                Height = canvas.Height * rotated.PixelHeight / max
            };

            Canvas.SetLeft(img, 0);
            Canvas.SetTop(img, 0);

            rotationRoot.Children.Add(img);

        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {

            // With no other button checked, the mode falls back to Words.
            if (RbContent.IsChecked == true)
            {
                SelectedMode = OcrMode.Content;
            }
            else if (RbLines.IsChecked == true)
            {
                SelectedMode = OcrMode.Lines;
            }
            else if (RbNone.IsChecked == true)
            {
                SelectedMode = OcrMode.None;
            }
            else
            {
                SelectedMode = OcrMode.Words;
            }

            DialogResult = true;
            Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            JObject root_test = JObject.Parse(EditedJson);
            var ocrService = new OcrService();

            // Each click turns the page another 90° and rebuilds all three previews; the
            // orientation and text flags are not detected again.
            RotateByUser = RotateByUser + 90;

            makePreview(EditedJson, _pageinfo);
            
        }

        private void ContentRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking anywhere on a row checks its radio button, which OkButton_Click reads.
            RbContent.IsChecked = true;
        }

        private void LinesRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            RbLines.IsChecked = true;
        }

        private void WordsRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            RbWords.IsChecked = true;
        }

        private void NoneRow_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            RbNone.IsChecked = true;
        }

        private int NormalizeAngle(double angle)
        {
            return ((int)(Math.Round(angle / 90.0) * 90) + 360) % 360;
        }
    }
}
