/*
 * Handles main-window commands: saving, opening the encryption, stamp and text windows, merging
 * two pages, drops onto the main window, starting text placement and committing rubber-band
 * shapes. Every handler works through the shared viewModel and its PageVM page list. Page-changing
 * actions first write an UNDO snapshot with LogPageSnapshot, and only then change the pages.
 * Shapes drawn on the canvas are turned into rows of page-relative fractions in
 * DataTableRectPlacement. They are then redrawn from those rows, so the row, not the temporary
 * shape, defines what is shown.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Microsoft.Win32;
using Newtonsoft.Json;
using Path = System.IO.Path;

namespace PDFNET
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック（保存、2in1、各ウィンドウ、ドロップ、図形の確定）
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 保存

        /// <summary>
        /// Does nothing without pages; the dialog starts at the first file's name and folder.
        /// </summary>
        private void menuitem_savePDF_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.PageVM.PdfPages.Count == 0) return;

            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "PDF (*.pdf)|*.pdf",
                FileName = Path.GetFileName(viewModel.FirstFileName),
                InitialDirectory = Path.GetDirectoryName(viewModel.FirstFileName)
            };
            if (dialog.ShowDialog(this) != true) return;

            // 出力設定 N は暗号化設定 N。保存されていない設定（EncryptionType 0）は暗号化しない
            string encryptNo = viewModel.settingsList[PdfOutputSettingIndex].EncryptionType == 0 ? "" : PdfOutputSettingIndex.ToString();
            viewModel.savePagesToPDF(dialog.FileName, encryptNo);
        }

        private void menuitem_saveProject_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.PageVM.PdfPages.Count == 0) return;
            // 元のファイルと同じフォルダに「名前.pdfnet」で保存する
            viewModel.saveZipFile();
        }

        #endregion

        #region ウィンドウ

        private void menuitem_encrypt_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the encryption window closes; it works on the view model's
            // settings list and setting path.
            new EncryptWindow(viewModel.settingsList, viewModel.EncryptSettingPath) { Owner = this }.ShowDialog();
        }

        private void menuitem_registStamp_Click(object sender, RoutedEventArgs e)
        {
            RegistStampWindow window = new RegistStampWindow { Owner = this };
            // The window's user control must have a StampListViewModel as its DataContext, or this
            // cast throws.
            StampListViewModel stampListVM = (StampListViewModel)window.usercontrol_registstamp.DataContext;
            // 登録スタンプは XML から読んだ写しを編集して OK で保存する。一時スタンプはメイン画面の表をそのまま使う
            viewModel.LoadStampsFromXML();
            // Merge copies rows into the window's own table, while the temporary-stamp table on
            // the next line is the same instance as the main window's.
            stampListVM.DataTableStamp.Merge(viewModel.dataSet1.DataTableStamp);
            stampListVM.DataTableTempStamp = viewModel.dataSet1.DataTableTempStamp;
            // Runs after both tables are set, so the rebuilt items include registered and
            // temporary stamps.
            stampListVM.reloadStampItems();
            window.ShowDialog();
            // スタンプメニューを次に開いた時に XML から読み直す
            stampsLoaded = false;
        }

        private async void menuitem_textInformation_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.PageVM.PdfPages.Count == 0) return;

            // Asks for every page in list order, with the progress window shown; if no page yields
            // text, no window opens.
            string text = await getTextFromPages(viewModel.PageVM.PdfPages.Select(p => p.PageNumber).ToList(), false);
            if (text.Length == 0) return;
            new TextInformationWindow(text) { Owner = this }.Show();
        }

        #endregion

        #region ページ

        /// <summary>
        /// 選択した2ページを1枚にまとめる。Worker の出力ページが末尾に足され、元の2ページは消える。
        /// UNDO は DeletePage と同じく、実行前のページ一覧と DataSet に戻す。
        /// </summary>
        private async void menuitem_2in1_Click(object sender, RoutedEventArgs e)
        {
            // Sorting by display number makes pages[0] the earlier of the two pages, whatever the
            // order in which they were selected.
            List<PageRawInfo> pages = viewModel.PageVM.SelectedPages.OrderBy(p => p.PageNumber).ToList();
            if (pages.Count != 2)
            {
                MessageBox.Show("ページを2つ選択してください");
                return;
            }

            // The snapshot is written before Run2in1 changes anything, so UNDO returns to the two
            // separate pages.
            LogPageSnapshot("2in1");
            // A random file name in the temp folder keeps repeated merges from overwriting each
            // other's output.
            string output = Path.Combine(AppPaths.tempDir, Path.GetRandomFileName() + ".pdf");
            // 作業PDF (edit_temp_d.pdf) の中のページ番号で渡す
            if (!await viewModel.Run2in1(viewModel.tempPdfPath_d, pages[0].OriginalPageNumber, pages[1].OriginalPageNumber, output)) return;

            // Renumbers the list after the merged page has been added at the end.
            viewModel.PageVM.UpdatePageNumbers(false);
            // Reselects exactly the two source pages, so the delete that follows removes them and
            // leaves the merged page.
            viewModel.PageVM.SelectedPages = new ObservableCollection<PageRawInfo>(pages);
            ExecuteDeletePage(false);
        }

        /// <summary>
        /// ページ一覧と DataSet を丸ごと一時ファイルに書き、action の UNDO 記録にする（DeletePage・2in1）。
        /// </summary>
        private void LogPageSnapshot(string action)
        {
            // The final file names need the index that Add2logRow returns, so they are rebuilt
            // afterwards; for example, index 7 gives LOG_Param1_7 and LOG_Param2_7.
            string param1File = System.IO.Path.Combine(AppPaths.tempDir, "LOG_Param1_");
            string param2File = System.IO.Path.Combine(AppPaths.tempDir, "LOG_Param2_");
            viewModel.undoIndex = viewModel.Add2logRow(action, null, null, param1File, param2File);
            param1File = System.IO.Path.Combine(AppPaths.tempDir, "LOG_Param1_" + viewModel.undoIndex);
            param2File = System.IO.Path.Combine(AppPaths.tempDir, "LOG_Param2_" + viewModel.undoIndex);
            //save PageVM and dataSet1 to temp undo file, in case of "Force Quit"
            string pageJson = JsonConvert.SerializeObject(viewModel.PageVM, Newtonsoft.Json.Formatting.Indented);
            string dataSetJson = JsonConvert.SerializeObject(viewModel.dataSet1, Newtonsoft.Json.Formatting.Indented);
            // The full page model and dataset are written to disk before the pages change, so the
            // state can be restored even after a forced quit.
            File.WriteAllText(param1File, pageJson, System.Text.Encoding.UTF8);
            File.WriteAllText(param2File, dataSetJson, System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// メイン画面へのドロップ：文書が無ければドロップ窓と同じく開き、開いていれば後ろに足す。
        /// </summary>
        private async void MainWindow_Drop(object sender, DragEventArgs e)
        {
            // Data that is not a file list, and an empty list, are ignored.
            if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0) return;
            // With no document open yet, the drop goes through the same path as the drop window: a
            // new document is built from the files.
            if (viewModel.IsFirstDrop)
            {
                OpenDroppedFiles(files);
                return;
            }

            // 追加したページは PdfPages に直接入る
            await viewModel.OnFilesDropped(files);
            // Numbers are updated at once on the UI thread. Thumbnails are refreshed on a
            // background task that is not awaited, so the handler returns before rendering ends.
            viewModel.PageVM.UpdatePageNumbers(false);
            _ = Task.Run(() =>
            {
                viewModel.refreshimage(viewModel.PageVM.PdfPages);
                viewModel.tempPDFMAXPageNumber = viewModel.PageVM.UpdatePageNumbers(true);
            });
        }

        #endregion

        #region テキスト

        /// <summary>
        /// テキスト配置の開始：wordWindow で新しいテキストを作り、マウスに付けて動かし（DrawText）、クリックした所に置く。
        /// </summary>
        private void btnText_Click(object sender, RoutedEventArgs e)
        {
            // A selected page is required because its rotation is read below.
            if (viewModel.PageVM.SelectedPage == null) return;
            // The mode is reset before the dialog, so cancelling leaves the canvas in None mode.
            viewModel.CurrentMode = CanvasMode.None;

            // Passes every field name already used by text placements.
            wordWindow window = new wordWindow(viewModel, ReservedFieldNames("")) { Owner = this };
            if (window.ShowDialog() != true || string.IsNullOrEmpty(viewModel.WordVM.TextContent)) return;

            // Converts points to WPF units at 96 per inch; for example, 12 pt becomes 16.
            double fontSize = viewModel.WordVM.FontSize * 96.0 / 72.0;
            TextBlock tb = new TextBlock
            {
                Text = viewModel.WordVM.TextContent,
                FontFamily = viewModel.WordVM.FontFamily,
                FontSize = fontSize,
                Foreground = viewModel.WordVM.ForegroundBrush,
                Background = viewModel.WordVM.BackgroundBrush,
                FontWeight = viewModel.WordVM.FontWeight,
                FontStyle = viewModel.WordVM.FontStyle,
                TextDecorations = viewModel.WordVM.TextBoxTextDecorations,
                LineHeight = fontSize * viewModel.WordVM.LineSpacing,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                IsHitTestVisible = false
            };
            if (!string.IsNullOrEmpty(viewModel.WordVM.linkText)) LinkProperties.SetLinkTarget(tb, viewModel.WordVM.linkText);
            // 置いた時と同じ見た目（ページの回転を戻し、拡大率で拡大）で、中心をマウスに合わせる
            var dpi = VisualTreeHelper.GetDpi(canvasOverlay);
            // A centre origin makes the rotation and the scale pivot on the middle of the text.
            tb.RenderTransformOrigin = new Point(0.5, 0.5);
            tb.RenderTransform = new TransformGroup
            {
                Children = { new RotateTransform(-viewModel.PageVM.SelectedPage.Rotation), new ScaleTransform(viewModel.Zoom * dpi.DpiScaleX, viewModel.Zoom * dpi.DpiScaleY) }
            };
            // One above the current top z-index, so the floating text shows over every annotation.
            Panel.SetZIndex(tb, zindex + 1);
            canvasOverlay.Children.Add(tb);
            floatingStampTexts.Add(tb);
            // With a zero offset, the text's position is taken straight from the mouse while
            // DrawText mode moves it.
            initialOffsets[tb] = new Point(0, 0);
            viewModel.CurrentMode = CanvasMode.DrawText;
        }

        #endregion

        #region キャンバス

        /// <summary>
        /// パンを終え、ラバーバンドで描いた矩形・楕円を確定する。
        /// </summary>
        private void canvas_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clearing dragStart ends any pan in progress.
            dragStart = null;
            // Each temporary shape is committed once and then cleared, so a second mouse-up adds
            // no extra row.
            if (tempRect != null)
            {
                FinishShape(tempRect, "Rect");
                tempRect = null;
            }
            if (tempEllipse != null)
            {
                FinishShape(tempEllipse, "Ellipse");
                tempEllipse = null;
            }
        }

        /// <summary>
        /// 仮の図形を DataTableRectPlacement の行（中心と大きさはページに対する割合）にして、行から描き直す。
        /// UNDO は "AddRect" / "AddEllipse"。
        /// </summary>
        private void FinishShape(Shape shape, string shapeType)
        {
            // The Tag holds the ID given while the shape was drawn; it becomes the row ID that the
            // redraw matches on.
            string documentID = (string)shape.Tag;
            bool isRect = shapeType == "Rect";
            // These offsets locate the centred page image inside canvasGrid.
            double imageX = (canvasGrid.Width - imagePage.ActualWidth) / 2;
            double imageY = (canvasGrid.Height - imagePage.ActualHeight) / 2;

            viewModel.undoIndex = viewModel.Add2logRow("Add" + shapeType, "DataTableRectPlacement", documentID);

            var row = viewModel.dataSet1.DataTableRectPlacement.NewRow();
            row["ID"] = documentID;
            row["ShapeType"] = shapeType;
            // Stores the centre as a fraction of the image. For example, canvasGrid 1000 wide and
            // image 800 give imageX 100; a shape at Left 300 that is 200 wide has its centre at
            // 400, so (400 - 100) / 800 = 0.375, and Width is 200 / 800 = 0.25.
            row["Left"] = (Canvas.GetLeft(shape) + shape.Width / 2 - imageX) / imagePage.ActualWidth;
            row["Top"] = (Canvas.GetTop(shape) + shape.Height / 2 - imageY) / imagePage.ActualHeight;
            row["Width"] = shape.Width / imagePage.ActualWidth;
            row["Height"] = shape.Height / imagePage.ActualHeight;
            // Size は不透明度（0 は枠だけ）、Style は線の太さ
            row["Size"] = isRect ? viewModel.RectOpacity : viewModel.EllipseOpacity;
            row["Style"] = isRect ? viewModel.RectLine : viewModel.LineThickness;
            Color color = isRect ? viewModel.RectColor : viewModel.EllipseColor;
            // Packs the colour as ARGB in an int. Opaque colours set the top bit and are stored as
            // negative values; for example, opaque red is 0xFFFF0000, which is -65536.
            row["ColorARGB"] = (color.A << 24) | (color.R << 16) | (color.G << 8) | color.B;
            row["Page"] = viewModel.PageVM.SelectedPage.PageNumber;
            // Rotation は 0 のまま：ラバーバンドはページの向きの座標で描かれている
            zindex = zindex + 1;
            row["zindex"] = zindex;
            viewModel.dataSet1.DataTableRectPlacement.Rows.Add(row);

            // 仮の図形は同じ ID の描き直しで置き換わる
            FrameworkElement fe = RedrawStampForCurrentPage(documentID);

            // The mode is saved, set to None, and restored only when repeat drawing is on;
            // otherwise the new shape becomes the single selection.
            CanvasMode mode = viewModel.CurrentMode;
            viewModel.CurrentMode = CanvasMode.None;
            if (viewModel.isRepeatDraw)
                viewModel.CurrentMode = mode;   // 連続描画：同じモードに入り直す
            else
                SelectSingle(fe);
        }

        #endregion
    }
}
