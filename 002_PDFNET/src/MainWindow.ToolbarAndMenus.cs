/*
 * Handles the main window's toolbar, menu, popup and touch events. These cover page navigation,
 * zoom entry, replaying OCR from the newest debug JSON, turning a barcode image into a temporary
 * stamp, refreshing the folder tree, rebuilding the stamp and history menus, and undo. The
 * handlers work through the shared viewModel: PageVM holds pages and selection, TreeVM holds the
 * folder tree, and dataSet1 holds stamps, the action log and redo rows. Window fields carry state
 * between events: originalValue is shared by the page and zoom text boxes, manipulationOccurred
 * and strMani by touch, stampsLoaded by the stamp menu, and undoIndex by undo. Undo first stores a
 * redo record for the log row it reverts, then reverts it, restores the page selection and steps
 * undoIndex back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.IO;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Windows.Threading;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using System.Windows.Controls.Primitives;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;
using PdfiumViewer;
using UglyToad.PdfPig.Core;
using System.Net.Http;
using System.Printing;
using System.Threading.Tasks;
using static PDFNET.TreeItem;
using System.Runtime.CompilerServices;
using Microsoft.Web.WebView2.Wpf;
using System.Windows.Shapes;


namespace PDFNET
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs OCR on the most recently written ocr_debug_*.json in the temp folder instead of
        /// recognising the page again, and passes the selected page's rotation with the JSON text.
        /// With no page selected a message is shown. With no matching file the handler returns
        /// without any message.
        /// </summary>
        private void buttonOCRlatest_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.PageVM.SelectedPage == null)
            {
                MessageBox.Show("ページが選択されていません");
                return;
            }
            string[] jsonFiles = Directory.GetFiles(AppPaths.tempDir, "ocr_debug_*.json");

            if (jsonFiles.Length == 0)
            {
                return;
            }


            // Sorting by LastWriteTime descending and taking the first entry picks the newest
            // file. First cannot throw here because the empty case has already returned.
            string recentFile = jsonFiles.Select(f => new FileInfo(f))
                                  .OrderByDescending(fi => fi.LastWriteTime)
                                  .First().FullName;

            string jsonStr = File.ReadAllText(recentFile);
            RUNOCR(jsonStr, viewModel.PageVM.SelectedPage.Rotation);
        }

        /// <summary>
        /// A touch release counts as a click only when no manipulation took place and strMani is
        /// empty. In that case a left-button MouseButtonEventArgs with timestamp 0 is built and
        /// passed to canvas_MouseDown. Both flags are then reset, so the next touch is judged on
        /// its own.
        /// </summary>
        private void canvasOverlay_TouchUp(object sender, TouchEventArgs e)
        {
            if (manipulationOccurred == false && strMani == "")
            {
                canvas_MouseDown(sender, new MouseButtonEventArgs(
                                System.Windows.Input.Mouse.PrimaryDevice, 0, MouseButton.Left));
            }
            manipulationOccurred = false;
            strMani = "";
        }

        /// <summary>
        /// The folder is probed on a thread-pool thread so a slow or unreachable path does not hold
        /// up the UI. Rebuilding the tree and starting the watcher then run on the dispatcher. If
        /// the probe fails, the tree and watcher stay as they were.
        /// </summary>
        private async Task HandleDirectorySelectionAsync(string dir)
        {

            var success = await Task.Run(() => PrepareFolderTree(dir));

            if (!success)
                return;

            // UIスレッドでUI更新
            Application.Current.Dispatcher.Invoke(() =>
            {
                RefreshFolderTree(dir);
                StartWatch(dir);
            });
        }

        /// <summary>
        /// Asking for only the first entry makes the lazy enumeration open the directory, which
        /// surfaces access or not-found errors without listing every entry. Any exception is turned
        /// into false.
        /// </summary>
        private bool PrepareFolderTree(string dir)
        {
            try
            {
                var _ = Directory.EnumerateFileSystemEntries(dir).FirstOrDefault();
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Reloads the tree from the current root's FullPath. When the tree is empty there is no
        /// root to reload, so nothing happens.
        /// </summary>
        public async Task RefreshFolderTree()
        {
            if (viewModel.TreeVM.FolderTreeItems.Count == 0) return;
            await RefreshFolderTree(viewModel.TreeVM.FolderTreeItems[0].FullPath);
        }
        /// <summary>
        /// Takes either a folder or a file path, because CheckFolderDrop maps a file to its parent
        /// folder. A null result leaves the existing tree untouched. Otherwise the collection is
        /// replaced by a single root, which is also stored as RootItem and expanded.
        /// </summary>
        public async Task RefreshFolderTree(string file)
        {
            //---------------------------
            // フォルダツリー更新
            TreeItem root = await CheckFolderDrop(file);
            if (root == null) return;

            viewModel.TreeVM.FolderTreeItems.Clear();
            viewModel.TreeVM.FolderTreeItems.Add(root);
            viewModel.TreeVM.RootItem = root;
            root.IsExpanded = true;

            //ツリーの更新を待つ
            await Dispatcher.Yield(DispatcherPriority.Loaded);

            // Containers are generated during layout, so the yield at Loaded priority lets the
            // TreeView create the root's TreeViewItem first. ContainerFromItem can still return
            // null, and then the scroll is skipped.
            TreeViewItem? rootTvi = this.usercontrol_treeview.folderViewTree
                                .ItemContainerGenerator
                                .ContainerFromItem(root) as TreeViewItem;
            rootTvi?.BringIntoView();

        }

        private void Menu_Exit_Click(object sender, RoutedEventArgs e)
        {

            this.Close();
        }

        /// <summary>
        /// Toolbar radio buttons (names starting "radiobutton") and menu radio buttons (names
        /// starting "radiomenu") share their Tag as the output-setting index. Checking one checks
        /// its partner with the same index, so Tag "2" on radiomenu2 checks radiobutton2. The
        /// partner's own Checked event runs this handler again, but setting an already checked
        /// button raises nothing, so the exchange stops there.
        /// </summary>
        private void set1_checked(object sender, RoutedEventArgs e)
        {

            if (sender is not RadioButton) return;
            // int.Parse throws if the Tag is not numeric, and a null Tag fails on ToString.
            PdfOutputSettingIndex = int.Parse(((RadioButton)sender).Tag.ToString());


            bool buttonflag = ((RadioButton)sender).Name.StartsWith("radiobutton");

            if (((RadioButton)sender).Name.StartsWith("radiomenu"))
            {
                if (FindName($"radiobutton{PdfOutputSettingIndex}") is RadioButton rb)
                {
                    rb.IsChecked = true;
                }
            }
            else if (buttonflag)
            {
                if (FindName($"radiomenu{PdfOutputSettingIndex}") is RadioButton rb)
                {
                    rb.IsChecked = true;
                }
            }
        }

        private void menuitem_copy_click(object sender, RoutedEventArgs e)
        {
            CopyAnnotation();
        }

        private void menuitem_paste_click(object sender, RoutedEventArgs e)
        {
            PasteAnnotation(false);
        }

        /// <summary>
        /// Deletes only when the selected element is an image, text block, rectangle, ellipse or
        /// line. Anything else, including no selection, is ignored.
        /// </summary>
        private void menuitem_delete_click(object sender, RoutedEventArgs e)
        {
            if (!(SelectedElement is System.Windows.Controls.Image
                || SelectedElement is TextBlock
                || SelectedElement is Rectangle
                || SelectedElement is Ellipse
                || SelectedElement is Line))
            {
                return;
            }

            deleteAnnotation();
        }

        /// <summary>
        /// The WPF colour is converted to a System.Drawing colour for the WinForms dialog and back
        /// again, channel by channel. Cancelling leaves RectColor unchanged.
        /// </summary>
        private void button_rectcolorselect_Click(object sender, RoutedEventArgs e)
        {
            
            System.Windows.Forms.ColorDialog ColorDialog1 = new System.Windows.Forms.ColorDialog();
            ColorDialog1.Color = System.Drawing.Color.FromArgb(viewModel.RectColor.A, viewModel.RectColor.R, viewModel.RectColor.G, viewModel.RectColor.B);
            ColorDialog1.FullOpen = true;
            if (ColorDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                System.Windows.Media.Color aColor
               = System.Windows.Media.Color.FromArgb(ColorDialog1.Color.A,
                   ColorDialog1.Color.R, ColorDialog1.Color.G, ColorDialog1.Color.B);
                viewModel.RectColor = aColor;
            }
        }

        /// <summary>
        /// Asks for a 1-based page number and skips documents with fewer than two pages. Cancel
        /// (null), non-numeric text, a number outside 1..totalPages, or the current page changes
        /// nothing. With 10 pages, entering "3" sets SelectedPageIndex to 2 and redraws that page's
        /// stamps.
        /// </summary>
        private void GotoPage_Click(object sender, RoutedEventArgs e)
        {
            // 枚数を取得
            int totalPages = viewModel.PageVM.PdfPages.Count; ;
            if (totalPages < 2) return;

            int? pg = viewModel.PageVM.CurrentPage;

            // 入力ダイアログを表示（独自ダイアログクラスを使う場合）
            string message = $"何ページを表示しますか？\r\n" +
                "現在のページ:" + pg  + "\r\n" +
                $"( 1～{totalPages} )";
            string answer = SimpleInputBox.Show(message, "指定ページ表示");

            if (answer != null)
            {
                int page = 0;
                if (int.TryParse(answer, out page))
                {
                    if (page >= 1 && page <= totalPages)
                    {
                        if(page == pg)
                        {
                            return;
                        }

                        viewModel.PageVM.SelectedPageIndex = page - 1;
                        RedrawStampsForCurrentPage();
                    }
                }
            }
        }
        /// <summary>
        /// The zoom is recalculated at ApplicationIdle so the panel's new size after the splitter
        /// drag has already been laid out.
        /// </summary>
        private void splitterPager_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                viewModel.Zoom = UpdatePageScale();
            }), DispatcherPriority.ApplicationIdle); // レイアウト完了後に実行
        }
     

        /// <summary>
        /// The barcode dialog returns PNG bytes. A RegistStampWindow is created only to use its
        /// user control for a temp stamp path and its StampListViewModel, and it is closed once the
        /// stamp is added. The PNG is written to that path, added to the temporary stamp table and
        /// then selected. A cancelled dialog or null bytes end the handler before anything is
        /// written.
        /// </summary>
        private void button_barcode_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.PageVM.SelectedPage == null) return;

            BarcodeMakerWindow barcodeWindow = new BarcodeMakerWindow();
            bool? result = barcodeWindow.ShowDialog();

            if (result != true) return;

            byte[] png = barcodeWindow.ResultPng;

            if (png == null) return;

            RegistStampWindow newregiststampwindow = new RegistStampWindow();

            var control = newregiststampwindow.usercontrol_registstamp;
            String filepath = control.tempstampfilePath();
            //次の処理をする
            File.WriteAllBytes(filepath, png);

            // stamp_usercontrol の StampListViewModel にデータ追加
            StampListViewModel stampListVM = control.DataContext as StampListViewModel;

            // The page size is in points. For 90 or 270 degree rotation, width and height are
            // swapped so the size matches the page as displayed.
            System.Windows.Size pageSize = new System.Windows.Size();

            pageSize.Width = viewModel.PageVM.SelectedPage.WidthPt;
            pageSize.Height = viewModel.PageVM.SelectedPage.HeightPt;

            if (viewModel.PageVM.SelectedPage.Rotation % 180 != 0)
            {
                (pageSize.Height, pageSize.Width) = (
                pageSize.Width, pageSize.Height);
            }
            double baseScale = 100;
            if (File.Exists(filepath))
            {
                var srcImg = Imaging.LoadStampImage(filepath);

                // Converts 96-DPI pixels to 72-DPI points, then shrinks to fit the page while
                // keeping the aspect ratio. On a 595×842 page, a 1000×200 px image becomes 750×150
                // pt, and the width clamp then gives 595×119.
                double width = srcImg.Width * 72.0 / 96.0;
                double height = srcImg.Height * 72.0 / 96.0;

                if (width > pageSize.Width)
                {
                    height = height * pageSize.Width / width;
                    width = pageSize.Width;
                }
                if (height > pageSize.Height)
                {
                    width = width * pageSize.Height / height;
                    height = pageSize.Height;
                }

                // The scale passed to AddStampFromFile is 70 when the PNG file exists and 100
                // otherwise.
                baseScale = baseScale * 0.7;
            }

            stampListVM.AddStampFromFile(filepath, viewModel.dataSet1.DataTableTempStamp, baseScale);

            newregiststampwindow.Close();

            SelectStamp(filepath, viewModel.dataSet1.DataTableTempStamp);

            return;
        }

        /// <summary>
        /// With no pages nothing happens. With no selection the first page is selected. On the
        /// first page the selection stays where it is.
        /// </summary>
        private void button_prev_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.PageVM.PdfPages.Count == 0) return;
            if (viewModel.PageVM.SelectedPageIndex == null)
            {
                viewModel.PageVM.SelectedPageIndex = 0;
                return;
            }

            int index = viewModel.PageVM.SelectedPageIndex.Value;
            if (index == 0) return;

            viewModel.PageVM.SelectedPageIndex = viewModel.PageVM.SelectedPageIndex.Value - 1;
        }

        /// <summary>
        /// Unlike the previous-page button, this does nothing when no page is selected. An index
        /// past the end is clamped to the last page, and on the last page the selection stays.
        /// </summary>
        private void button_next_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.PageVM.SelectedPageIndex == null) return;

            int index = viewModel.PageVM.SelectedPageIndex.Value;

            if (index > viewModel.PageVM.PdfPages.Count - 1)
            {
                viewModel.PageVM.SelectedPageIndex = viewModel.PageVM.PdfPages.Count - 1;
                return;
            }

            if (index >= viewModel.PageVM.PdfPages.Count - 1) return; // すでに最終ページ以降なら何もしない

            viewModel.PageVM.SelectedPageIndex = viewModel.PageVM.SelectedPageIndex.Value + 1;
        }

        /// <summary>
        /// Stores the text on focus so LostFocus can tell whether the user edited it. The zoom box
        /// writes to the same originalValue field, so each GotFocus overwrites the other's value.
        /// The popup is opened at Background priority, after layout.
        /// </summary>
        private void textbox_currentpage_GotFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (System.Windows.Controls.TextBox)sender;
            originalValue = textBox.Text;

            Dispatcher.BeginInvoke(new Action(() =>
            {
                popupPager.IsOpen = true;
            }), DispatcherPriority.Background); // レイアウト完了後に実行

        }
        // フォーカスがないときはクリックしただけでテキスト全選択
        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var tb = sender as System.Windows.Controls.TextBox;
            if (tb == null) return;

            // Handling the mouse-down while the box is unfocused stops WPF placing the caret. The
            // SelectAll done on keyboard focus therefore survives the click. Once the box has
            // focus, clicks place the caret as usual.
            if (!tb.IsKeyboardFocusWithin)
            {
                // カーソル配置を抑止してフォーカスを移す
                e.Handled = true;
                tb.Focus();
            }
        }

        // フォーカス取得時に全テキストを選択
        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            (sender as System.Windows.Controls.TextBox)?.SelectAll();
        }

        /// <summary>
        /// Commits the page box only when its text changed. The 1-based number typed is turned into
        /// a zero-based index. Non-numeric or out-of-range input is ignored silently, and the typed
        /// text is left in the box.
        /// </summary>
        private void textbox_currentpage_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (System.Windows.Controls.TextBox)sender;

            if (originalValue != textBox.Text)
            {
                // フォーカスを失った後の処理をここに追加
                int pg = 0;

                //数字でない
                if (!int.TryParse(textBox.Text, out pg)) return;
                if (pg <= 0 || pg > viewModel.PageVM.PdfPages.Count) return;  //範囲外

                viewModel.PageVM.SelectedPageIndex = pg - 1;
            }


        }

        private void textbox_zoom_GotFocus(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                popup_scaleMode.IsOpen = true;
            }), DispatcherPriority.Background); // レイアウト完了後に実行

            originalValue = textbox_zoom.Text;
        }
        /// <summary>
        /// Commits the zoom box only when its text changed, and values below 0.1 are ignored. An
        /// accepted value switches to Fixed scale mode, checks radio_fixed, enables textbox_scale,
        /// and applies the zoom returned by UpdatePageScale(zoom).
        /// </summary>
        private void textbox_zoom_LostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = (System.Windows.Controls.TextBox)sender;

            if (originalValue != textBox.Text)
            {
                // フォーカスを失った後の処理をここに追加
                double zoom = 0;

                //数字か
                if (!double.TryParse(textBox.Text, out zoom)) return;
                if (zoom < 0.1) return;  //最小倍率以下の時は無視

                radio_fixed.IsChecked = true;
                textbox_scale.IsEnabled = true;

                viewModel.CurrentScaleMode = ScaleMode.Fixed;

                viewModel.Zoom = UpdatePageScale(zoom);

            }

        }


        /// <summary>
        /// The pager popup is opened at Background priority so it appears after the current layout
        /// pass.
        /// </summary>
        private void button_pager_Click(object sender, RoutedEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                popupPager.IsOpen = true;
            }), DispatcherPriority.Background); // レイアウト完了後に実行

        }

        /// <summary>
        /// Opens the scale-mode popup at Background priority, the same way the zoom box does on
        /// focus.
        /// </summary>
        private void ButtonZoom_Click(object sender, RoutedEventArgs e)
        {
          
            Dispatcher.BeginInvoke(new Action(() =>
            {
                popup_scaleMode.IsOpen = true;
            }), DispatcherPriority.Background); // レイアウト完了後に実行

        }

        /// <summary>
        /// Rebuilds the history submenu each time it opens, and each entry runs HistoryItem_Click.
        /// When the history is empty, the early return leaves the previous items in place instead
        /// of clearing them.
        /// </summary>
        private void menuReloadHistory_SubmenuOpened(object sender, RoutedEventArgs e)
        {

            viewModel.LoadHistoryFiles();

            if (viewModel.HistoryFiles.Count == 0)
            {
                return;
            }

            menuReloadHistory.Items.Clear();
            foreach (string file in viewModel.HistoryFiles)
            {
                var item = new MenuItem { Header = file };
                item.Click += HistoryItem_Click;
                menuReloadHistory.Items.Add(item);
            }
        }

        private void menuitem_stamp_SubmenuOpened(object sender, RoutedEventArgs e)
        {
            menuitemStamp_initialize(sender);
        }

        /// <summary>
        /// Rebuilds the stamp submenu on every opening in this order: a collapsed dummy item,
        /// registered stamps, a separator, then temporary stamps. Rows whose image file no longer
        /// exists are dropped from their table instead of being shown.
        /// </summary>
        private void menuitemStamp_initialize(object sender)
        {
            var parentMenu = sender as MenuItem;
            parentMenu.Items.Clear();// 一旦全部消す

            var itemCollection = parentMenu.Items;  // MenuItem.Items
            // "ダミー"の子メニューを追加してViewをデータ未取得でも展開できるようにする
            // subitemで展開するたびに読み込みる
            var dummyItem = new MenuItem
            {
                Header = "dummy",
                Visibility = Visibility.Collapsed  // （任意）非表示にしておく
            };

            // <MenuItem> サブ項目を追加
            itemCollection.Add(dummyItem);

            // The XML is loaded only on the first opening. Later openings reuse the in-memory
            // tables, including the rows removed below.
            if (stampsLoaded == false)
            {
                viewModel.LoadStampsFromXML();
                stampsLoaded = true;
            }

            //もし、スタンプファイルがなかったら、登録解除する
            List<DataSet1.DataTableStampRow> deleteRows = new List<DataSet1.DataTableStampRow>();
            foreach (DataRow r in viewModel.dataSet1.DataTableStamp.Rows)
            {
                string filename = r["filename"].ToString();

                if (!File.Exists(filename))
                {
                    deleteRows.Add((DataSet1.DataTableStampRow)r);
                    continue;
                }

                // 共通処理で追加／更新
                AddOrUpdateStampMenuItem(parentMenu, filename, viewModel.dataSet1.DataTableStamp);
            }
            // Stale rows are removed only after the loop, because removing from Rows while
            // enumerating it would break the enumeration.
            foreach (DataSet1.DataTableStampRow rr in deleteRows)
            {
                viewModel.dataSet1.DataTableStamp.Rows.Remove(rr);
            }

            parentMenu.Items.Add(new Separator());


            List<DataSet1.DataTableTempStampRow> deleteRows2
                = new List<DataSet1.DataTableTempStampRow>();
            foreach (DataRow r in viewModel.dataSet1.DataTableTempStamp.Rows)
            {
                string filename = r["filename"].ToString();
                if (!File.Exists(filename))
                {
                    deleteRows2.Add((DataSet1.DataTableTempStampRow)r);
                    continue;
                }

                // 共通処理で追加／更新
                AddOrUpdateStampMenuItem(parentMenu, filename, viewModel.dataSet1.DataTableTempStamp);
            }
            foreach (DataSet1.DataTableTempStampRow rr in deleteRows2)
            {
                viewModel.dataSet1.DataTableTempStamp.Rows.Remove(rr);
            }
        }

        /// <summary>
        /// Marking the click handled keeps the menu open when an item whose header is a RadioButton
        /// is clicked. The RadioButton is then checked directly.
        /// </summary>
        private void MenuItemRadio_Click(object sender, RoutedEventArgs e)
        {

            if (sender is MenuItem menuItem && menuItem.Header is RadioButton radioButton)
            {
                // ★メニューは絶対に閉じない
                e.Handled = true; // ←これで後続の Click ハンドラ等でも閉じられない
                radioButton.IsChecked = true; // ←RadioButtonをON
            }
        }

        /// <summary>
        /// A folder path is loaded directly and a file path loads its parent folder. Any other path
        /// returns null, which RefreshFolderTree treats as "leave the tree alone".
        /// </summary>
        public async Task<TreeItem> CheckFolderDrop(string path)
        {
            if (Directory.Exists(path))
            {
                // フォルダ
                return await viewModel.TreeVM.LoadFolderAsync(path);
            }
            else if (File.Exists(path))
            {
                // ファイル→その親フォルダ
                var parentDir = System.IO.Path.GetDirectoryName(path);
                return await viewModel.TreeVM.LoadFolderAsync(parentDir);
            }
            return null;
        }

        /// <summary>
        /// Unchecks every MenuItem in menuitemFontsize and then checks the sender, so exactly one
        /// size is marked as checked.
        /// </summary>
        private void menuitem_fontSize(object sender, RoutedEventArgs e)
        {

            // 他の「選択」アイテムを非選択に
            foreach (var item in menuitemFontsize.Items)
            {
                if (item is MenuItem mi) mi.IsChecked = false;
            }

            // 自分自身のみ「選択」にする
            MenuItem callerMenu = (MenuItem)sender;
            callerMenu.IsChecked = true;

            //フォントサイズを変更する
            double fontsize = 16;
            // The font size is taken from the menu header text; a header that is not a number
            // changes nothing.
            if (double.TryParse(callerMenu.Header.ToString(), out fontsize))
            {
                ChangeFontSize(fontsize);
            }

        }

        private void buttonAddPage_Click(object sender, RoutedEventArgs e)
        {
            PopupMenuAddPage.IsOpen = true;
        }

        /// <summary>
        /// Places the popup just below buttonAddPage, measured relative to panel_pageView, which
        /// must be an ancestor or TransformToAncestor throws. The widths follow popupPager: a width
        /// of 300 gives a 290 popup and a 288 scroll viewer. The height is at least 170 and grows
        /// to the page list's height.
        /// </summary>
        private void PopupMenuAddPage_Opened(object sender, EventArgs e)
        {
            //PopupMenuAddPageの位置決め
            Point absolutePoint = buttonAddPage.TransformToAncestor(panel_pageView)
                           .Transform(new Point(0, 0));
            PopupMenuAddPage.HorizontalOffset = 0;
            PopupMenuAddPage.VerticalOffset = absolutePoint.Y + buttonAddPage.ActualHeight;
            PopupMenuAddPage.Width = popupPager.Width - 10;
            scrollViewerPopupPaperSize.MaxWidth = popupPager.Width - 10 - 2;// Popup自体のマージン分を考慮
            double h = 170;
            if (pagelistview_usercontrol.ActualHeight > h)
            {
                h = pagelistview_usercontrol.ActualHeight;
            }
            scrollViewerPopupPaperSize.Height = h;
            return;
        }

        private void menuitem_undo_click(object sender, RoutedEventArgs e)
        {
            undo();
        }


        /// <summary>
        /// undoIndex points at the DataTableLOG row whose "index" matches. A redo row is recorded
        /// only if none exists yet for that index, so undoing the same step again after a redo does
        /// not add a duplicate. What is stored depends on the Action, and then undo(row) reverts
        /// the change.
        /// </summary>
        private void undo()
        {
            //元々の選択ページ番号を確認しておく
            int? backup = viewModel.PageVM.SelectedPageIndex;

            // An empty log, or no row for undoIndex, returns before anything changes, undoIndex
            // included.
            if (viewModel.dataSet1.DataTableLOG.Rows.Count == 0) return;

            // Undoを行うIndexの行データを１行取得
            DataRow row = viewModel.dataSet1.DataTableLOG.AsEnumerable()
            .FirstOrDefault(r => (int)r["index"] == viewModel.undoIndex);

            if (row == null) return;

            DataRow rr = viewModel.dataSet1.DataTableRedo.FirstOrDefault(r => (int)r["index"] == viewModel.undoIndex);
            if (rr != null)
            { //赤履歴に追加する必要はない。
             //Do nothing.
            }
            else
            {
                //赤履歴に追加する。
                string ActionString = row["Action"].ToString();
                switch (ActionString)
                {
                    // Page deletion and 2-in-1 serialize both the page view model and the whole
                    // data set to temp files named with the undo index, so the redo side has the
                    // full page list and annotations. The file paths go into the redo row.
                    case "DeletePage":
                    case "2in1":
                        {
                            //履歴ファイルは仮のパスとして、次の名称で作る
                            string file1 = System.IO.Path.Combine(AppPaths.tempDir, $"Redo_Param1_{viewModel.undoIndex}");
                            string file2 = System.IO.Path.Combine(AppPaths.tempDir, $"Redo_Param2_{viewModel.undoIndex}");
                            //赤履歴テーブルに登録し
                            viewModel.dataSet1.DataTableRedo.Rows.Add(viewModel.undoIndex, file1, file2);

                            //絶対値ファイルパスは...json１と２で取っておく。
                            string json1 = JsonConvert.SerializeObject(viewModel.PageVM, Formatting.Indented);
                            string json2 = JsonConvert.SerializeObject(viewModel.dataSet1, Formatting.Indented);

                            //外部ファイルへ保存する
                            File.WriteAllText(file1, json1, System.Text.Encoding.UTF8);
                            File.WriteAllText(file2, json2, System.Text.Encoding.UTF8);
                        }
                        break;
                    // Only the index is recorded for these page operations. The redo side gets no
                    // snapshot data for them.
                    case "RotatePage":
                    case "MakeBlankPage":
                    case "PageUp":
                    case "PageDown":
                        {
                            //消去する際に逆回転できるよう、記録に残す
                            viewModel.dataSet1.DataTableRedo.Rows.Add(viewModel.undoIndex, null, null);
                        }
                        break;
                    case "DeleteObject":
                    case "PasteObject":
                        {
                            // If serialization throws, the exception is swallowed and no redo row
                            // is added, but the undo below still runs.
                            try
                            {
                                //消去する際に逆回転できるよう、記録に残す
                                string json = JsonConvert.SerializeObject(viewModel.dataSet1, Formatting.Indented);
                                viewModel.dataSet1.DataTableRedo.Rows.Add(viewModel.undoIndex, null, json);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        break;
                    // Records the object's page number from before the undo moves it. If the
                    // object's row cannot be found, the method returns without undoing and without
                    // changing undoIndex.
                    case "MoveObject":
                        {
                            string TableName = row["TableName"].ToString();
                            string ReID = row["ID"].ToString();
                            DataRow? r = viewModel.dataSet1.Tables[TableName].AsEnumerable().FirstOrDefault(r => r["ID"].ToString() == ReID);
                            if (r == null) return;

                            string Pageno = r["Page"].ToString();

                            //消去する際に逆回転できるよう、記録に残す
                            viewModel.dataSet1.DataTableRedo.Rows.Add(viewModel.undoIndex, Pageno, null);
                        }
                        break;
                    // Only the index is recorded for these deletions.
                    case "DeleteText":
                    case "DeleteRect":
                    case "DeleteStamp":
                        viewModel.dataSet1.DataTableRedo.Rows.Add(viewModel.undoIndex, null, null);
                        break;
                    // Stores the object's current column values as a JSON array before reverting,
                    // so redo can reapply them. A missing row returns early, as for MoveObject.
                    case "AddEllipse":
                    case "AddStamp":
                    case "EditText":
                    case "EditRect":
                    case "EditLine":
                    case "AddText":
                    case "AddRect":
                    case "AddLine":
                    case "EditStamp":
                        {
                            string TableName = row["TableName"].ToString();
                            string ReID = row["ID"].ToString();
                            DataRow? r = viewModel.dataSet1.Tables[TableName].AsEnumerable().FirstOrDefault(r => r["ID"].ToString() == ReID);
                            if (r == null) return;

                            string json = JsonConvert.SerializeObject(r.ItemArray);

                            //消去する際に逆回転できるよう、記録に残す
                            viewModel.dataSet1.DataTableRedo.Rows.Add(viewModel.undoIndex, null, json);
                        }
                        break;
                    default:
                        break;
                }
            }

            //UNDO 処理実行
            undo(row);

            //元々の選択ページ番号が範囲外の場合は、最後のページを選択し
            //表示する。
            if (backup != null)
            {
                // backup is zero-based while PageNumber is 1-based. If pages were removed so the
                // old position no longer exists, the last page is selected: backup 4 (page 5) with
                // 3 pages left selects PageNumber 3. With no selection beforehand, the selection
                // is not touched.
                if ((backup + 1) > viewModel.PageVM.PdfPages.Count)
                {
                    viewModel.PageVM.SelectedPage =
                        viewModel.PageVM.PdfPages.FirstOrDefault(p => p.PageNumber == viewModel.PageVM.PdfPages.Count);
                }
                else
                {
                    viewModel.PageVM.SelectedPage =
                        viewModel.PageVM.PdfPages.FirstOrDefault(p => p.PageNumber == backup + 1);
                }
            }

            // The decrement happens only while undoIndex is at least 0, so the index bottoms out
            // at -1.
            if (viewModel.undoIndex >= 0)
            {
                viewModel.undoIndex--;
            }
        }
    }

}
