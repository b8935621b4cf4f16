/*
 * Property window for one rectangle, with the shared mainViewModel as DataContext. It shows
 * position, size, opacity, stroke width, colour and a link target, and reports edits to its owner
 * through events. The owner pushes values in with SetInitialValues or UpdateValues. During those
 * pushes the _isExternalUpdate flag makes OnValueChanged return early, so text written by code is
 * not echoed back through ValueChanged. The colour dialog and the link test are the only handlers
 * that write to the view model directly.
 */
using Microsoft.Web.WebView2.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PDFNET
{
    /// <summary>
    /// RectanglePropertyWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class RectanglePropertyWindow : Window
    {
        /// <summary>
        /// Raised with left, top, width and height after an edit in a position or size box; width
        /// and height are clamped to zero or more first.
        /// </summary>
        public event Action<double, double, double, double> ValueChanged;
        //線変更イベント
        public event Action<int> lineStyleChanged;


        private mainViewModel _mainVM;

        //URL変更イベント
        public event Action<string> URLChanged;

        public event Action<int> ColorSelected;

        /// <summary>
        /// Raised with the opacity entry clamped to the range 0–100.
        /// </summary>
        public event Action<double> RectOpacity;

        /// <summary>
        /// コードから値を書き換えている間は、入力ボックスの変更通知を無視する
        /// </summary>
        private bool _isExternalUpdate = false;

        public RectanglePropertyWindow(mainViewModel mainVM)
        {
            InitializeComponent();

            _mainVM = mainVM;
            this.DataContext = mainVM; // DataContextを依存オブジェクトにセットする
        }

        /// <summary>
        /// Private setter, so the id changes only through SetTarget.
        /// </summary>
        public string TargetId { get; private set; }

        /// <summary>
        /// インスタンスのIDを記録
        /// </summary>
        /// <param name="ID"></param>
        public void SetTarget(string ID)
        {
            TargetId = ID;
        }

        //RectanelPropertyに位置、サイズ情報を送る
        public void SetInitialValues(double left, double top, double width, double height)
        {
            // These writes use plain ToString() at full precision and bypass SetTextSafely, so the
            // caret is not moved; the flag still blocks the TextChanged echoes.
            _isExternalUpdate = true;
            LeftBox.Text = left.ToString();
            TopBox.Text = top.ToString();
            WidthBox.Text = width.ToString();
            HeightBox.Text = height.ToString();
            _isExternalUpdate = false;
        }
        /// <summary>
        /// スライダーから値が変更されたとき用。
        /// UI側の値を書き換えます
        /// </summary>
        public void UpdateValues(double left, double top, double width, double height)
        {
            _isExternalUpdate = true;
            // Values are rounded to whole numbers for display, so 12.6 shows as "13".
            // SetTextSafely skips boxes whose text already matches, so no TextChanged fires for
            // those boxes.
            SetTextSafely(LeftBox, left.ToString("0"));
            SetTextSafely(TopBox, top.ToString("0"));
            SetTextSafely(WidthBox, width.ToString("0"));
            SetTextSafely(HeightBox, height.ToString("0"));
            _isExternalUpdate = false;
        }

        //入力ボックスの値をスライダーに送る
        private void OnValueChanged(object sender, TextChangedEventArgs e)
        {
            if (_isExternalUpdate)
                return; // コード更新中は無視する

            // A box that does not parse, including an empty one, counts as 0 and is reset to "0"
            // on screen; for example, clearing LeftBox sends left = 0.
            double left = ParseOrZero(LeftBox);
            double top = ParseOrZero(TopBox);
            double width = ParseOrZero(WidthBox);
            double height = ParseOrZero(HeightBox);

            // 幅と高さは 0以上だけ許可する
            if (width < 0)
            {
                width = 0;
                SetTextSafely(WidthBox, "0");
            }
            if (height < 0)
            {
                height = 0;
                SetTextSafely(HeightBox, "0");
            }

            ValueChanged?.Invoke(left, top, width, height);
        }

        /// <summary>
        /// テキストボックスの値を double に変換する。
        /// 数値変換できないときは 0 を表示する
        /// </summary>
        private double ParseOrZero(TextBox box)
        {
            // double.TryParse uses the current culture, so the accepted decimal separator follows
            // the system settings.
            if (double.TryParse(box.Text, out double value))
                return value;

            SetTextSafely(box, "0");
            return 0;
        }

        /// <summary>
        /// 表示文字列が変わったときだけ TextBox を更新し、
        /// カーソル位置も末尾に寄せる
        /// </summary>
        private void SetTextSafely(TextBox box, string text)
        {
            if (box.Text != text)
            {
                box.Text = text;
                // Only a real change moves the caret, so a box whose text is unchanged keeps the
                // user's cursor where it is.
                box.CaretIndex = box.Text.Length;
            }
        }

        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The wheel only acts on a focused TextBox that holds a number; for anything else the
            // event is left unhandled.
            if (Keyboard.FocusedElement is not TextBox textBox)
                return;

            if (!double.TryParse(textBox.Text, out double value))
                return;

            // Each event steps by exactly 1 whatever the Delta size, so Delta 120 adds 1 and -240
            // subtracts 1. Assigning Text then raises TextChanged as if the user had typed.
            value += e.Delta > 0 ? 1 : -1;
            textBox.Text = value.ToString();
            textBox.CaretIndex = textBox.Text.Length;

            // Marking the event handled stops further routing of this wheel event.
            e.Handled = true;
        }

        private void ColorSelectButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.ColorDialog dialog = new();
            // The dialog opens on the current ColorVM ARGB value. On OK the choice is stored in
            // the view model before ColorSelected is raised; on cancel nothing changes.
            dialog.Color = System.Drawing.Color.FromArgb(_mainVM.ColorVM);
            dialog.FullOpen = true;
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                int argb = dialog.Color.ToArgb();
                _mainVM.ColorVM = argb;
                ColorSelected?.Invoke(argb);
            }
        }

        private void OpacityBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textbox = (TextBox)sender;
            // Text that does not parse, such as an empty box, raises nothing.
            if (double.TryParse(textbox.Text, out double value))
            {
                // A clamped value is written back, so an out-of-range entry like 150 shows as
                // 100. The reassignment re-fires this handler once with a value that is already
                // within range. Text in range, such as "0.", is left as typed.
                double a = Math.Clamp(value, 0, 100);
                RectOpacity?.Invoke(a);
                if (a != value) OpacityBox.Text = a.ToString();
            }
        }

        private void StrokeThicknessBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textbox = (TextBox)sender;
            int value = 1;
            // Unparsable text is ignored, and a parsed value is clamped to 1–100, so 0 becomes 1
            // and 250 becomes 100. If the rewrite changes the text, the nested TextChanged runs
            // this handler again, so lineStyleChanged fires twice with the same value.
            if (int.TryParse(textbox.Text, out value))
            {
                if (value < 1) value = 1;
                if (value > 100) value = 100;
                textbox.Text = value.ToString();
                lineStyleChanged?.Invoke(value);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonLinkTest_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed entry is tried in order as an absolute http/https URL, then an integer
            // page number, then an existing file; the first match wins. A path like C:\a.pdf forms
            // an absolute file: URI, so it fails the scheme check and reaches the file test.
            string url = textbox_url.Text.Trim();

            //完全な URL かどうかチェック
            bool isWebUrl = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) &&
                            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

            if (isWebUrl)
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url, // WebブラウザでURLを開く
                    UseShellExecute = true
                });
                return;
            }

            //数字の場合 → ページ番号
            if (int.TryParse(url, out int pageNumber))
            {
                // The box takes 1-based page numbers and the view model 0-based indices, so 3
                // selects index 2; the window closes after the jump.
                _mainVM.PageVM.SelectedPageIndex = pageNumber - 1;
                this.Close();
                return;
            }

            //ファイルかフォルダ
            if (System.IO.File.Exists(url))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
                return;
            }

            //どれにも当てはまらない場合 → 入力エラー
            MessageBox.Show("URL、数字（ページ番号）、またはファイルパスを入力してください。");
        }

        private void textbox_url_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textbox = (TextBox)sender;
            // Raised on every text change with the untrimmed text, whereas the link test trims it.
            URLChanged?.Invoke(textbox.Text);
        }
    }
}
