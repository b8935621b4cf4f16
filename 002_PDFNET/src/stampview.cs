/*
 * Defines a stamp list item that wraps a data row, a registration window that gives its user
 * control a new view model, and a property window for a stamp's frame and link. The property
 * window turns edits in its four number boxes into ValueChanged events. The _isExternalUpdate flag
 * hides changes made by code, so those edits don't echo back. SetInitialValues records the
 * width-to-height ratio that the aspect lock uses. The link test treats the URL box as a web
 * address, a page number or a file path.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Annotations;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Controls.Primitives;

namespace PDFNET;

public class StampItem
{
    public DataRow Row { get; set; }
    /// <summary>
    /// FullPath is null when Row or its filename value is null, while FileName falls back to "" in
    /// that case.
    /// </summary>
    public string FullPath => Row?["filename"]?.ToString();
    public string FileName => Path.GetFileName(Row?["filename"]?.ToString() ?? "");
    public ImageSource? Icon { get; set; }
}

/// <summary>
/// RegistStampWindow.xaml の相互作用ロジック
/// </summary>
public partial class RegistStampWindow : Window
{
    public RegistStampWindow()
    {
        InitializeComponent();
        //========コードとXAMLのバインド===========
        // StampListViewModelのインスタンスを作成
        var vm = new StampListViewModel();

        // UserControlにViewModelを割り当てる
        usercontrol_registstamp.DataContext = vm;
    }
}

public partial class StampPropertyWindow : Window
{
    // 枠の座標と寸法が変更されたときに発生するイベント
    public event Action<double, double, double, double> ValueChanged;
    public event Action<string> URLChanged;

    /// <summary>
    /// Width divided by height, starting at 1; for example, a 200 by 100 frame gives 2.
    /// </summary>
    private double _aspectRatio = 1d;

    private mainViewModel _mainVM;
    public StampPropertyWindow(mainViewModel vm)
    {
        InitializeComponent();
        _mainVM = vm;
        this.DataContext = vm;
    }
    /// <summary>
    /// Each wheel notch moves the focused numeric box by exactly 1, whatever the size of Delta;
    /// non-numeric text is left alone and the event is not handled.
    /// </summary>
    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Keyboard.FocusedElement is TextBox tb)
        {
            if (double.TryParse(tb.Text, out double val))
            {
                val += (e.Delta > 0 ? 1 : -1);
                tb.Text = val.ToString();
                tb.CaretIndex = tb.Text.Length;
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Set while code writes the boxes, so the TextChanged events this raises skip OnValueChanged
    /// instead of raising ValueChanged again or looping between width and height.
    /// </summary>
    private bool _isExternalUpdate;

    private void OnValueChanged(object sender, TextChangedEventArgs e)
    {
        if (_isExternalUpdate) return; // プログラムからの更新中はイベントを無視する

        // 数値として解析できない場合は 0 とする（空文字や不正な文字への対応）
        double l = ParseOrZero(LeftBox);
        double t = ParseOrZero(TopBox);
        double w = ParseOrZero(WidthBox);
        double h = ParseOrZero(HeightBox);

        // マイナスの値を上書きさせない
        if (w < 0) { w = 0; SetTextSafely(WidthBox, "0"); }
        if (h < 0) { h = 0; SetTextSafely(HeightBox, "0"); }

        // 縦横比固定
        if (AspectLockBox.IsChecked == true)
        {
            if (sender == WidthBox)
            {
                // With a ratio of 2 and a width of 300, height becomes 150; the flag keeps the
                // HeightBox change from recomputing the width.
                h = Math.Round(w / _aspectRatio);
                _isExternalUpdate = true;
                HeightBox.Text = h.ToString();
                _isExternalUpdate = false;
            }
            else if (sender == HeightBox)
            {
                // With a ratio of 2 and a height of 50, width becomes 100.
                w = Math.Round(h * _aspectRatio);
                _isExternalUpdate = true;
                WidthBox.Text = w.ToString();
                _isExternalUpdate = false;
            }
        }
        ValueChanged?.Invoke(l, t, w, h);
    }

    /// <summary>
    /// Empty or non-numeric text is replaced in the box by "0", which raises TextChanged again.
    /// </summary>
    private double ParseOrZero(TextBox box)
    {
        if (double.TryParse(box.Text, out double res)) return res;
        SetTextSafely(box, "0");
        return 0;
    }

    /// <summary>
    /// Equal text is skipped to avoid an extra TextChanged, and the caret moves to the end so
    /// typing carries on after the value.
    /// </summary>
    private void SetTextSafely(TextBox box, string text)
    {
        if (box.Text != text)
        {
            box.Text = text;
            box.CaretIndex = box.Text.Length;
        }
    }

    /// <summary>
    /// Values are shown rounded to whole numbers, so 12.6 shows as 13; the aspect ratio is not
    /// changed here.
    /// </summary>
    public void UpdateValues(double left, double top, double width, double height)
    {
        _isExternalUpdate = true;
        SetTextSafely(LeftBox, left.ToString("0"));
        SetTextSafely(TopBox, top.ToString("0"));
        SetTextSafely(WidthBox, width.ToString("0"));
        SetTextSafely(HeightBox, height.ToString("0"));
        _isExternalUpdate = false;
    }

    public void SetInitialValues(double left, double top, double width, double height, string url)
    {
        _isExternalUpdate = true; 
        // A height of 0 keeps the previous ratio, as the lock does.
        if (height != 0) _aspectRatio = width / height;
        this.LeftBox.Text = left.ToString();
        this.TopBox.Text = top.ToString();
        this.WidthBox.Text = width.ToString();
        this.HeightBox.Text = height.ToString();
        this.textbox_url.Text = url;
        _isExternalUpdate = false; 
    }

    public string TargetId { get; private set; }

    public void SetTarget(string ID)
    {
        TargetId = ID;
    }
    private void Button_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Checks run in order: absolute http or https address, then integer page, then existing file;
    /// the first match wins, and other schemes fall through.
    /// </summary>
    private void buttonLinkTest_Click(object sender, RoutedEventArgs e)
    {
        string input = textbox_url.Text.Trim();

        // 1. ネット系（http / https）
        if (Uri.TryCreate(input, UriKind.Absolute, out Uri result))
        {
            if (result.Scheme == Uri.UriSchemeHttp || result.Scheme == Uri.UriSchemeHttps)
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = input,
                    UseShellExecute = true
                });
                return;
            }
        }

        // 2. ページ移動（整数）
        if (int.TryParse(input, out int page))
        {
            // Page numbers are typed from 1, so typing 3 selects index 2.
            _mainVM.PageVM.SelectedPageIndex = page - 1; // 1始まりならこれ
            this.Close();
            return;
        }

        // 3. アプリケーション起動（exe / bat / ファイルパス）
        if (System.IO.File.Exists(input))
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = input,
                UseShellExecute = true
            });
            return;
        }

        // 4. どれでもない場合
        MessageBox.Show("URL、数字（ページ番号）、またはファイルパスを入力してください。");
    }
    /// <summary>
    /// Takes the ratio from the boxes at the moment the lock is checked; unparsable text reads as
    /// 0, and a zero height keeps the old ratio.
    /// </summary>
    private void AspectLockBox_Checked(object sender, RoutedEventArgs e)
    {
        double w = 0, h = 0;
        double.TryParse(WidthBox.Text, out w);
        double.TryParse(HeightBox.Text, out h);
        if (h != 0) _aspectRatio = w / h;
    }

    /// <summary>
    /// The URL is reported only when the box loses focus, not on each keystroke.
    /// </summary>
    private void textbox_url_LostFocus(object sender, RoutedEventArgs e)
    {
        var tb = (TextBox)sender;
        URLChanged?.Invoke(tb.Text);
    }
}
