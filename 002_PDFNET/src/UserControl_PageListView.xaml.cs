/*
 * Code-behind for the page list and two binding converters for its items. Selection changes copy
 * the selected items into the PageViewModel found in DataContext, record the first selected index
 * there and raise ItemSelected with the first selected item. PtToMmConverter turns a page's point
 * dimensions into a millimetre label, and ImagePathConverter loads a page image from a path
 * string.
 */
using System;
using System.Windows.Controls;
using System.Windows.Data;
using System.Collections.ObjectModel;
using System.Printing;
using System.Linq;

namespace PDFNET
{
    /// <summary>
    /// UserControl_PageListView.xaml の相互作用ロジック
    /// </summary>
    public partial class UserControl_PageListView : UserControl
    {
        public UserControl_PageListView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Keeps the same index after a removal so the item that moved into the deleted slot
        /// becomes selected. A deletion at the end falls back to the new last item, and an empty
        /// list is left unselected.
        /// </summary>
        public void SelectNextAfterDelete(int deletedIndex)
        {
            if (listview_page.Items.Count > 0)
            {
                int newIndex = deletedIndex;
                if (newIndex >= listview_page.Items.Count)
                    newIndex = listview_page.Items.Count - 1;

                listview_page.SelectedIndex = newIndex;

                // ListView にフォーカスを戻す（必要なら）
                listview_page.Focus();
            }
        }
        public event Action<object>? ItemSelected;
        /// <summary>
        /// Does nothing unless DataContext is a PageViewModel. A new collection replaces
        /// SelectedPages on every change, and ItemSelected fires only while something is selected.
        /// </summary>
        private void listview_page_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var vm = this.DataContext as PageViewModel;
            if (vm != null)
            {
                var listBox = (ListView)sender;
                vm.SelectedPages = new ObservableCollection<PageRawInfo>(listBox.SelectedItems.Cast<PageRawInfo>());

                // シングルも常に更新
                if (listview_page.SelectedIndex >= 0)
                {
                    vm.SelectedPageIndex = listview_page.SelectedIndex;
                    ItemSelected?.Invoke(listview_page.SelectedItems[0]);
                }
            }
        }

        public void SelectAllPages()
        {
            listview_page.SelectAll();
        }
    }

    /// <summary>
    /// Binds to the whole PageRawInfo, not to a single number, and returns an empty string for
    /// anything else.
    /// </summary>
    public class PtToMmConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is PageRawInfo page)
            {
                // ポイント → ミリ値へ
                double width_mm = page.WidthPt * 25.4 / 72.0;
                double height_mm = page.HeightPt * 25.4 / 72.0;

                // 1桁小数に丸める例
                return $"{width_mm:F1} × {height_mm:F1} mm";
            }
            return "";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// ページ画像のパス → 画像。ファイルを掴まないよう読み込んだら閉じる（一時フォルダは新規作成時に消すため）。
    /// パスが無い・読めない時は null（何も表示しない）。
    /// </summary>
    public class ImagePathConverter : IValueConverter
    {
        public object? Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Any non-string value, null included, gives null, so no image is shown.
            return value is string path ? Imaging.LoadStampImage(path) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
