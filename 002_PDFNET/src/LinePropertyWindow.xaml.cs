/*
 * Edits a line annotation's position, size, thickness, opacity, color and end arrows. Each change
 * is reported to the owner through public Action callbacks, except the color, which is also
 * written straight into the view model. The owner pushes current values in through
 * SetInitialValues or UpdateValues. Both set _isExternalUpdate so the text and selection handlers
 * skip callbacks for those writes. The shared mainViewModel is the DataContext, holds the color
 * and LineCapItems, and converts arrow caps to and from a URL string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PDFNET
{
    public partial class LinePropertyWindow : Window
    {
        /// <summary>
        /// Raised with left, top, width and height, each parsed from its box, or 0 when that box's
        /// text is not a number.
        /// </summary>
        public Action<double, double, double, double> ValueChanged;
        public Action<int> lineThicknessChanged; // 線の太さ変更イベントを追加
        public Action<string> ArrowChanged;
        public Action<int> ColorSelected;
        public Action<double> OpacityChanged; // 透明度変更イベントを追加
        mainViewModel _mainVM;
        public string TargetId { get; private set; }
        
        /// <summary>
        /// True only while the window writes values itself; every handler that checks it returns
        /// without invoking a callback.
        /// </summary>
        bool _isExternalUpdate = false;
        public LinePropertyWindow(mainViewModel mainVM)
        {
            InitializeComponent();
            _mainVM = mainVM;
            DataContext = mainVM;
        }

        private void OnBoxLostFocus(object sender, RoutedEventArgs e)
        {
            var box = (TextBox)sender;

            // Text in the box that lost focus that is not a number is replaced with "0", and no
            // ValueChanged is raised from this call.
            if (!double.TryParse(box.Text, out _))
            {
                SetTextSafely(box, "0");
                return;
            }

            double x = ParseOrZero(LeftBox);
            double y = ParseOrZero(TopBox);
            double w = ParseOrZero(WidthBox);
            double h = ParseOrZero(HeightBox);

            ValueChanged?.Invoke(x, y, w, h);
        }

        private void OnValueChanged(object sender, TextChangedEventArgs e)
        {
            if (_isExternalUpdate)
                return;

            double x = ParseOrZero(LeftBox);
            double y = ParseOrZero(TopBox);
            double w = ParseOrZero(WidthBox);
            double h = ParseOrZero(HeightBox);

            ValueChanged?.Invoke(x, y, w, h);
        }

        /// <summary>
        /// A box holding text that is not a number, such as an empty box mid-edit, is reset to "0"
        /// as a side effect, so editing one box can rewrite the others.
        /// </summary>
        private double ParseOrZero(TextBox box)
        {
            if (double.TryParse(box.Text, out double value))
                return value;

            SetTextSafely(box, "0");
            return 0;
        }

        private void SetTextSafely(TextBox box, string text)
        {
            // Writes only when the text differs, so an unchanged value raises no TextChanged; the
            // caret is then put at the end.
            if (box.Text != text)
            {
                box.Text = text;
                box.CaretIndex = box.Text.Length;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // カラー選択ボタンクリック時のコード追加
        private void ColorSelectButton_Click(object sender, RoutedEventArgs e)
        {
            // 現在の ColorVM（int 型, ARGB）を System.Drawing.Color に変換して初期値設定
            var colorDialog = new System.Windows.Forms.ColorDialog
            {
                Color = System.Drawing.Color.FromArgb(_mainVM.ColorVM),
                FullOpen = true
            };

            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var selectedColor = colorDialog.Color;
                int selectedArgb = selectedColor.ToArgb(); // 不透明保持

                // ViewModel に反映
                _mainVM.ColorVM = selectedArgb;

                // イベントがあれば通知
                ColorSelected?.Invoke(selectedArgb);
            }
        }
        private void OpacityBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isExternalUpdate) 
                return;

            var textBox = (TextBox)sender;
            double newOpacity = 0;
            if (double.TryParse(textBox.Text, out newOpacity))
            {
                // Writing a clamped value back re-enters this handler once. For example, "150"
                // raises 100, the text becomes "100", and 100 is raised again. Text in range,
                // such as "0.", is left as typed.
                double clamped = Math.Clamp(newOpacity, 0, 100);
                OpacityChanged?.Invoke(clamped);
                if (clamped != newOpacity) OpacityBox.Text = clamped.ToString();
            }
        }
        private void StrokeThicknessBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isExternalUpdate)
                return;

            var textBox = (TextBox)sender;
            int newThickness = 1;
            // Parsed values are clamped to 1–100 and written back. When the written text differs
            // from what was typed, for example "150" becoming "100" or "05" becoming "5", the
            // handler runs again and the callback fires a second time with the same value.
            if (int.TryParse(textBox.Text, out newThickness))
            {
                if (newThickness < 1)
                    newThickness = 1;
                if (newThickness > 100)
                    newThickness = 100;
                textBox.Text = newThickness.ToString();
                lineThicknessChanged?.Invoke(newThickness);
            }
        }
        public void SetTarget(string ID)
        {
            TargetId = ID;

        }
        /// <summary>
        /// Returns null when no item has the given cap; callers then fall back to the first item.
        /// </summary>
        private LineCapItem? FindLineCapItem(LineCap cap)
        {
            return _mainVM.LineCapItems.FirstOrDefault(x => x.Cap == cap);
        }
        public void SetInitialValues(double left, double top, double width, double height, string URL)
        {
            _isExternalUpdate = true;

            // テキストボックスの値を更新
            LeftBox.Text = left.ToString();
            TopBox.Text = top.ToString();
            WidthBox.Text = width.ToString();
            HeightBox.Text = height.ToString();

            // ParseArrowUrl yields the start and end caps from the stored URL string.
            var (cap1, cap2) = _mainVM.ParseArrowUrl(URL);
            // 開始矢印と終了矢印の ComboBox の選択項目を設定
            var startItem = FindLineCapItem(cap1);
            var endItem = FindLineCapItem(cap2);
            StartArrow.SelectedItem = startItem ?? _mainVM.LineCapItems.First();
            EndArrow.SelectedItem = endItem ?? _mainVM.LineCapItems.First();
            // Cleared only after every box and combo write, so none of those writes raised a
            // callback.
            _isExternalUpdate = false;
        }

        public void UpdateValues(double left, double top, double width, double height)
        {
            _isExternalUpdate = true;

            // The "0" format rounds to a whole number, for example 12.6 shows as "13".
            SetTextSafely(LeftBox, left.ToString("0"));
            SetTextSafely(TopBox, top.ToString("0"));
            SetTextSafely(WidthBox, width.ToString("0"));
            SetTextSafely(HeightBox, height.ToString("0"));

            _isExternalUpdate = false;
        }

        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (Keyboard.FocusedElement is not TextBox tb)
                return;

            if (!double.TryParse(tb.Text, out double val))
                return;

            // Steps by exactly 1 per wheel event whatever the Delta size, in any focused TextBox
            // with numeric text, including the opacity and thickness boxes.
            val += e.Delta > 0 ? 1 : -1;

            tb.Text = val.ToString();
            tb.CaretIndex = tb.Text.Length;
            e.Handled = true;
        }

        private void ArrowCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isExternalUpdate) 
                return;
            // コンボボックスで選ばれた開始矢印と終了矢印を取得してURLを生成
            var url = _mainVM.GenerateArrowUrl(
                (StartArrow.SelectedItem as LineCapItem)?.Cap ?? LineCap.None,
                (EndArrow.SelectedItem as LineCapItem)?.Cap ?? LineCap.None);
            // A combo with no LineCapItem selected counts as LineCap.None in the generated URL.
            ArrowChanged?.Invoke(url);
        }
    }
}
