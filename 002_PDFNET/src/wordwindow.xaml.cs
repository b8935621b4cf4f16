/*
 * Edits one text placement in a dialog: its text, font, size, style flags, colours, link and
 * template field name, held in the main view model's word view model, which is the window's
 * DataContext. The constructor fills the font and size lists, then loads defaults for a new
 * placement or the values of an existing DataSet1 row. Licence flags on the main view model decide
 * whether the field name and link can be edited. The position boxes send parsed X and Y to the
 * owner through ValueChanged, and SetInitialValues writes them back without sending them again.
 * Testing a link opens a web address or a file, or jumps to a page and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using PDFNET;
using DrawingColor = System.Drawing.Color;
using MediaColor = System.Windows.Media.Color;
using System.Windows.Media;

namespace PDFNET
{
    public partial class wordWindow : Window
    {
        /// <summary>
        /// Receives the X and Y parsed from LeftBox and TopBox each time OnValueChanged runs
        /// outside SetInitialValues. It is a public delegate field, so the owner assigns it
        /// directly.
        /// </summary>
        public Action<double, double> ValueChanged;
        private mainViewModel _mailview;
        /// <summary>
        /// This is the main view model's WordVM. Every value edited here is written to it rather
        /// than to PlacementRow.
        /// </summary>
        private WordsControlViewModel _viewModel;
        /// <summary>
        /// Field names the OK button rejects. The match is exact and case-sensitive, and null
        /// disables the check.
        /// </summary>
        private List<string> _reservedFieldName;
        /// <summary>
        /// True only while SetInitialValues writes the position boxes, so OnValueChanged ignores
        /// those writes.
        /// </summary>
        private bool _isExternalUpdate = false;
        private string _originalValue = "";

        public wordWindow(mainViewModel viewModel, List<string> reservedFieldName = null, DataSet1.DataTableTextPlacementRow placementRow = null, string title = "")
        {
            InitializeComponent();
            // System font family names, sorted alphabetically for the font combo box.
            combobox_font.ItemsSource = Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(s => s).ToList();
            combobox_size.ItemsSource = new List<double> { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };
            _reservedFieldName = reservedFieldName;
            _mailview = viewModel;
            _viewModel = _mailview.WordVM;
            this.DataContext = _viewModel;
            // A null row means a new placement, and InitializePlacement then loads defaults
            // instead of row values.
            PlacementRow = placementRow;

            // ライセンスフラグをViewModelに設定
            _viewModel.IsLicensed = _mailview.IsLicensed;

            // Runs after IsLicensed is copied, so the view model already has its licence state
            // while it is being filled.
            InitializePlacement();
            // An empty title keeps whatever title the window already has.
            if (title != "")
            {
                this.Title = title;
            }

        }

        public DataSet1.DataTableTextPlacementRow PlacementRow { get; }

        private void InitializePlacement()
        {
            //フリーライセンスのときはフィールド名をブランクにするように変更

            if (_mailview.bFreeLicense)
            {
                _viewModel.FieldName = "";
            }

            // A new placement starts with black text on a transparent background, and gets a
            // random field name unless the licence is free.
            if (PlacementRow == null)
            {
                if (!_mailview.bFreeLicense)
                {
                    _viewModel.FieldName = GenerateTagName();
                }
                _viewModel.ForegroundColorVM = System.Drawing.Color.Black.ToArgb();
                _viewModel.BackgroundColorVM = 0;
                _viewModel.IsBackgroundTransparent = true;
                return;
            }

            _viewModel.LineSpacing = PlacementRow.LineSpacing;

            var style = PlacementRow.Style;
            // The indexer returns a non-int such as DBNull when the column is empty, and the
            // colour then falls back to black.
            _viewModel.ForegroundColorVM = PlacementRow["ColorARGB"] is int ? (int)PlacementRow["ColorARGB"] : System.Drawing.Color.Black.ToArgb();

            var c2 = PlacementRow.ColorARGB;
            // The background likewise falls back to opaque white when the column does not hold an
            // int.
            _viewModel.BackgroundColorVM = PlacementRow["BackColorARGB"] is int ? (int)PlacementRow["BackColorARGB"] : System.Drawing.Color.White.ToArgb();

            _viewModel.TextContent = PlacementRow.Text;
            _viewModel.SelectedFontSize = PlacementRow.Size;
            _viewModel.SelectedPdfFont = PlacementRow.Font;
            _viewModel.linkText = PlacementRow.URL;
            // Style is read as bit flags: 1 = bold, 2 = italic, 4 = underline. Keep this decoding
            // in step with how Style is written.
            if (PlacementRow.Style % 2 == 1)
            {
                _viewModel.IsBold = true;
            }
            else
            {
                _viewModel.IsBold = false;
            }

            if ((PlacementRow.Style & 2) != 0)
            {
                _viewModel.IsItalic = true;
            }
            else
            {
                _viewModel.IsItalic = false;
            }

            if ((PlacementRow.Style & 4) != 0)
            {
                _viewModel.IsUnderline = true;
            }
            else
            {
                _viewModel.IsUnderline = false;
            }
            // The top byte of the ARGB value is alpha. For example, 0x00FFFFFF has alpha 0 and
            // counts as transparent, while White.ToArgb() has alpha 255 and does not.
            if (((_viewModel.BackgroundColorVM >> 24) & 0xff) == 0)
            {
                _viewModel.IsBackgroundTransparent = true;
            }
            else
            {
                _viewModel.IsBackgroundTransparent = false;
            }

        }
        /// <summary>
        /// Both values are rounded to two places away from zero, so 10.125 shows as 10.13. The
        /// boxes are then set directly while _isExternalUpdate stops ValueChanged from firing.
        /// </summary>
        public void SetInitialValues(double left, double top)
        {
            _isExternalUpdate = true;
            // 丸めたうえで表示
            _viewModel.PosX = Math.Round(left, 2, MidpointRounding.AwayFromZero);
            _viewModel.PosY = Math.Round(top, 2, MidpointRounding.AwayFromZero);

            LeftBox.Text = _viewModel.PosX.ToString();
            TopBox.Text = _viewModel.PosY.ToString();

            _isExternalUpdate = false;
        }
        private void Button_OK_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(textbox_FieldName.Text))
            {
                // A non-empty name that is already in the list keeps the dialog open. An empty
                // name is never checked.
                if (_reservedFieldName != null && _reservedFieldName.Contains(textbox_FieldName.Text)) 
                {
                    MessageBox.Show("すでに使われているフィールド名です。変更してください。");
                    return;
                }
            }

            try
            {
                // Setting DialogResult throws when the window was opened with Show instead of
                // ShowDialog. The catch lets Close run in both cases.
                this.DialogResult = true;
            }
            catch
            {

            }

            this.Close();
        }

        /// <summary>
        /// Builds an 8-letter name by default, with each letter drawn from the 52 ASCII letters. A
        /// new Random is created on every call.
        /// </summary>
        private static string GenerateTagName(int length = 8)
        {
            var random = new Random();

            return new string(Enumerable.Repeat("abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ", length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }
        /// <summary>
        /// The licensed branch only creates a field name if binding left the box empty. The
        /// unlicensed branch locks the link and field name and switches off the auto-number
        /// template.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if(_mailview.IsLicensed)
            {
                textbox_link.IsReadOnly = false;
                textbox_FieldName.IsEnabled = true;
                if (string.IsNullOrEmpty(textbox_FieldName.Text))
                {
                    textbox_FieldName.Text = GenerateTagName();
                }

            }
            else
            {
                textbox_link.IsReadOnly = true;
                textbox_link.Text = "https://vendor.example/";
                textbox_FieldName.IsEnabled = false;
                checkbox_autonumbertemplate.IsEnabled = false;
                checkbox_autonumbertemplate.IsChecked = false;
            }
            //フォーカスをセットする
            textbox_words.Focus();
        }

        //メールテンプレートでShift＋Enter改行サポート
        private void textbox_words_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // The text is rebuilt with the line break inserted at the caret, and the caret is
            // moved past it. For example, caret 5 plus "\r\n" gives caret 7. Marking the key
            // handled stops the plain Enter behaviour.
            if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.Shift)
            {
                TextBox textBox = sender as TextBox;
                int caretIndex = textBox.CaretIndex;
                textBox.Text = textBox.Text.Insert(caretIndex, Environment.NewLine);
                textBox.CaretIndex = caretIndex + Environment.NewLine.Length;

                e.Handled = true; // Enter キーの動作を無効化
            }
        }

        /// <summary>
        /// Resets the text and the issue count to 1. The field name ends up blank for a free
        /// licence and gets a fresh random name otherwise.
        /// </summary>
        private void button_clear_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.TextContent = "";
            _viewModel.FieldName = "";
            _viewModel.IssueCount = 1;
            if (!_mailview.bFreeLicense)
            {
                _viewModel.FieldName = GenerateTagName();
            }
        }

        private void combobox_color_KeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not ComboBox comboBox) return;

            // 小文字の A～Z などを取得（Key.A → "A"）
            string keyStr = e.Key.ToString();

            // Only keys whose name is a single letter, A to Z, start a search. Digits and other
            // keys are left alone.
            if (keyStr.Length == 1 && char.IsLetter(keyStr[0]))
            {
                char targetChar = keyStr[0]; // 大文字で A, B, C...

                int currentIndex = comboBox.SelectedIndex;
                int itemCount = comboBox.Items.Count;

                // 現在の次の項目から1周するように探索
                for (int i = 1; i <= itemCount; i++)
                {
                    // The search starts after the current item and wraps, so the current item is
                    // checked last. For example, with index 3 and 10 items it checks 4 to 9, then
                    // 0 to 3. With nothing selected (index -1) it starts at 0. With no items the
                    // loop does not run.
                    int index = (currentIndex + i) % itemCount;
                    if (comboBox.Items[index] is ColorItem colorItem &&
                        colorItem.Name.StartsWith(targetChar.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        comboBox.SelectedIndex = index;
                        break;
                    }
                }

                e.Handled = true; // 入力文字を反映させたくない場合
            }
        }


        //テンプレートフィールドのキーホードのはっきを制限するための
        //英数字のみになるようにするよ。
        private void textbox_FieldName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // 入力された文字列を一括で検査

            e.Handled = !IsAsciiPrintable(e.Text);
        }

        // 貼り付け（Ctrl+V, 右クリック等）にも対応
        private void textbox_FieldName_Pasting(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text data is refused outright, and text is refused if any character falls
            // outside the range allowed by IsAsciiPrintable.
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string pastingText = e.DataObject.GetData(DataFormats.Text) as string;

                if (!IsAsciiPrintable(pastingText))
                    e.CancelCommand(); // 貼り付け自体をキャンセル
            }
            else
            {
                e.CancelCommand(); // テキスト形式でない場合も念のためキャンセル
            }
        }

        // 全角も含めて、半角英数字以外が入っているかチェック
        private bool IsAsciiPrintable(string text)
        {
            // Space (0x20), control characters and all non-ASCII characters such as full-width
            // letters fail. An empty string passes.
            foreach (char c in text)
            {
                // 0x21('!') ～ 0x7E('~') のみ許可
                if (c < 0x21 || c > 0x7E)
                {
                    return false;
                }
            }
            return true;
        }


        private void textbox_FieldName_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Space is blocked at the key level as well as by the character filter.
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private void textbox_issueCount_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // char.IsDigit accepts any Unicode decimal digit, including full-width digits, not
            // only 0 to 9.
            e.Handled = !e.Text.All(char.IsDigit);
        }

        private void textbox_issueCount_GotFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox)?.SelectAll();
        }
        /// <summary>
        /// When the box has no focus yet, swallowing the click stops it from placing the caret.
        /// Focus then raises GotFocus, which selects all the text.
        /// </summary>
        private void textbox_issueCount_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            TextBox txtBox = sender as TextBox;

            // すでにフォーカスがない場合はフォーカスを当てて選択
            if (!txtBox.IsKeyboardFocusWithin)
            {
                e.Handled = true;
                txtBox.Focus();
            }
        }

        private void textbox_link_GotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (TextBox)sender;
            _originalValue = textBox.Text;
        }


        public string DetectLinkType(string input)
        {
            if (Uri.TryCreate(input, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    return "URI";
                else if (uri.Scheme == Uri.UriSchemeFile)
                    return "File";
            }

            // UNCパスや相対パスの検出
            if (input.StartsWith(@"\\") || System.IO.Path.IsPathRooted(input))
                return "File";

            return "Unknown";
        }

        /// <summary>
        /// True only for an absolute address whose scheme is http or https.
        /// </summary>
        public bool IsValidUri(string url)
        {
            return Uri.TryCreate(url, UriKind.Absolute, out var result)
                && (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The checks run in order: web address, then whole number, then existing file. A page
        /// number such as "3" is not an absolute URI, so it reaches the number check and selects
        /// index 2 before the window closes.
        /// </summary>
        private void buttonLinkTest_Click(object sender, RoutedEventArgs e)
        {
            string input = textbox_link.Text.Trim();

            //URIかどうか
            if (Uri.TryCreate(input, UriKind.Absolute, out var uri))
            {
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = input,
                        UseShellExecute = true
                    });
                    return;
                }
            }

            // 数字かどうか
            if (int.TryParse(input, out int pageNumber))
            {
                _mailview.PageVM.SelectedPageIndex = pageNumber - 1;
                this.Close();
                return;
            }

            // ファイルパスかどうかを確認
            if (System.IO.File.Exists(input))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = input,
                    UseShellExecute = true
                });
                return;
            }


            MessageBox.Show("URL、数字（ページ番号）、またはファイルパスを入力してください。");
        }

        private void checkbox_autonumbertemplate_Checked(object sender, RoutedEventArgs e)
        {
            // Replaces any current text with a fixed template of Prefix, Format, Suffix,
            // BeginNumber and Increment settings.
            _viewModel.TextContent = "Prefix = (\r\nFormat = 0\r\nSuffix = )\r\nBeginNumber = 1\r\n Increment = 1";
        }

        private void button_wordcolorselect_Click(object sender, RoutedEventArgs e)
        {
            // The WinForms colour dialog is seeded with the current ARGB value, and the view model
            // changes only when the user confirms with OK.
            var dialog = new System.Windows.Forms.ColorDialog();
            dialog.Color = DrawingColor.FromArgb(_viewModel.ForegroundColorVM);
            dialog.FullOpen = true;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                int argbValue = dialog.Color.ToArgb();
                _viewModel.ForegroundColorVM = argbValue;
            }
        }

        private void button_backcolorselect_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.ColorDialog();
            dialog.Color = DrawingColor.FromArgb(_viewModel.BackgroundColorVM);
            dialog.FullOpen = true;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                int argbValue = dialog.Color.ToArgb();
                // 透明以外が選ばれたらチェックを外す
                if (argbValue != 0)
                {
                    checkbox_backtransparent.IsChecked = false;
                }
                _viewModel.BackgroundColorVM = argbValue;
            }
        }

        private void checkbox_backtransparent_Checked(object sender, RoutedEventArgs e)
        {
            // Zero is ARGB with alpha 0, which InitializePlacement also reads as transparent.
            _viewModel.BackgroundColorVM = 0;
        }

        private void OnValueChanged(object sender, TextChangedEventArgs e)
        {
            // Both boxes are parsed on every change. Text that does not parse, including an empty
            // box, is replaced with "0" and sent as 0.
            if (_isExternalUpdate) return;
            // シグナルを送る
            double x = ParseOrZero(LeftBox);
            double y = ParseOrZero(TopBox);

            // 親に送るのは「本値」
            ValueChanged?.Invoke(x, y);
        }

        private double ParseOrZero(TextBox box)
        {
            // Parsing uses the current culture's number format.
            if (double.TryParse(box.Text, out double value))
            {
                return value;
            }
            else
            {
                // 無効な値 → 0 をセットしてから返す
                SetTextSafely(box, "0");
                return 0;
            }
        }

        /// <summary>
        /// The comparison means the second TextChanged raised by writing "0" finds "0" already
        /// there and parses cleanly, so the rewriting stops.
        /// </summary>
        private void SetTextSafely(TextBox box, string text)
        {
            // 無限ループ防止
            if (box.Text != text)
            {
                box.Text = text;
                box.CaretIndex = box.Text.Length;
            }
        }

        /// <summary>
        /// Applies to whichever TextBox has keyboard focus and holds a number. Each wheel event
        /// adds or subtracts exactly 1 whatever the size of Delta, so 10.5 scrolled up becomes
        /// 11.5. Handling the event stops the window from scrolling.
        /// </summary>
        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var tb = Keyboard.FocusedElement as TextBox;
            if (tb == null) return;

            if (!double.TryParse(tb.Text, out double value)) return;

            value += e.Delta > 0 ? 1 : -1;

            value = Math.Round(value, 2, MidpointRounding.AwayFromZero);
            tb.Text = value.ToString();
            tb.CaretIndex = tb.Text.Length;

            e.Handled = true;
        }

        private void checkbox_backtransparent_Unchecked(object sender, RoutedEventArgs e)
        {
            //白に戻す

            _viewModel.BackgroundColorVM = System.Drawing.Color.White.ToArgb();
        }
    }

    /// <summary>
    /// Items of the colour combo box. Name is what the first-letter key search matches against.
    /// </summary>
    public class ColorItem
    {
        public string Name { get; set; }
        public SolidColorBrush Brush { get; set; }
    }
}
