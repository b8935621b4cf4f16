/*
 * Handles startup, the switch between the main window and the drop target, folder watching, small
 * menu handlers, and the canvas routines the other parts call. Annotations live as rows in three
 * placement tables keyed by ID, and each canvas element carries its ID in Tag. FindPlacementRow
 * connects an element to its row. Edits record an UNDO entry through Add2logRow before they change
 * rows: the whole dataset for multi-item edits, a single row for a single delete.
 * RedrawStampsForCurrentPage rebuilds the page's annotations, PDF links and search highlights from
 * these tables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json;
using Path = System.IO.Path;

namespace PDFNET
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック（起動処理と、各部品から呼ばれる共通処理）
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 起動・最小化

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            isInitializing = false;

            viewModel.LoadFavoriteState();
            viewModel.LoadEncryptSetting();

            // ライセンス確認（結果は非同期で届くので、変わったら表示を更新）
            viewModel.PropertyChanged += (s, ev) =>
            {
                if (ev.PropertyName == nameof(mainViewModel.IsLicensed)) RefreshLicenseText();
            };
            viewModel.CheckLicense();
            RefreshLicenseText();
            StartLicenseTimer();

            // ファイル指定で起動した時はそのファイルを開く。指定が無ければ最小化のままドロップ窓を出す
            if (!string.IsNullOrEmpty(startupFile))
            {
                ShowMainWindow();
                OnTreePathSelected(startupFile);
            }
            else
            {
                ShowDropTarget();
            }
        }

        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            // Minimizing brings up the drop target. Any other state is remembered, so
            // ShowMainWindow can restore normal or maximized.
            if (WindowState == WindowState.Minimized)
            {
                ShowDropTarget();
            }
            else
            {
                _lastState = WindowState;
                _dropTarget?.Hide();
            }
        }

        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            viewModel.SaveFavoriteState();
            // 隠れているドロップ窓が残るとアプリが終了しない
            _dropTarget?.Close();
        }

        private void ShowMainWindow()
        {
            Visibility = Visibility.Visible;
            if (WindowState == WindowState.Minimized)
            {
                WindowState = _lastState;
            }
            Activate();
        }

        private void ShowDropTarget()
        {
            // The window is made once and reused across minimizes; its Closed handler clears the
            // field, so a later call builds a new one.
            if (_dropTarget == null)
            {
                _dropTarget = new DropTargetWindow();
                // 初回は作業領域の右下
                if (_droptargetLeft == 0 && _droptargetTop == 0)
                {
                    // For example, a work area ending at 1920 and a window 200 wide give Left
                    // 1700.
                    _droptargetLeft = SystemParameters.WorkArea.Right - _dropTarget.Width - 20;
                    _droptargetTop = SystemParameters.WorkArea.Bottom - _dropTarget.Height - 20;
                }
                _dropTarget.Left = _droptargetLeft;
                _dropTarget.Top = _droptargetTop;
                // The remembered position lets a rebuilt drop window appear where it was last
                // moved.
                _dropTarget.LocationChanged += (s, e) =>
                {
                    _droptargetLeft = ((Window)s!).Left;
                    _droptargetTop = ((Window)s!).Top;
                };
                // Files dropped there take the same path as a first drop onto the main window.
                _dropTarget.FilesDropped += OpenDroppedFiles;
                _dropTarget.Closed += (s, e) => _dropTarget = null;
            }
            _dropTarget.Show();
        }

        /// <summary>
        /// ドロップ窓に落とされたファイルを開いて、メイン画面を出す。
        /// </summary>
        private async void OpenDroppedFiles(string[] files)
        {
            ShowMainWindow();
            Window progressWindow = showProgresswindow("読み込み中", "読み込み中です。しばらくお待ちください...", this);
            try
            {
                // The old document is cleared before loading, and the first dropped file becomes
                // the current path.
                NewDocument();
                viewModel.PageVM.CurrentPath = files[0];
                // SetPages' result is stored as the maximum page number; the background refresh
                // below overwrites it once thumbnails are done.
                viewModel.tempPDFMAXPageNumber = viewModel.PageVM.SetPages(await viewModel.OnFilesDropped(files));
                _ = Task.Run(() =>
                {
                    viewModel.refreshimage(viewModel.PageVM.PdfPages);
                    viewModel.tempPDFMAXPageNumber = viewModel.PageVM.UpdatePageNumbers(true);
                });
            }
            finally
            {
                hideProgresswindow(progressWindow);
            }
        }

        /// <summary>
        /// ツリーに表示中のフォルダを監視し、ファイルの追加・削除・名前変更があれば少し待ってからツリーを更新する。
        /// </summary>
        private void StartWatch(string? directory)
        {
            // Any old watcher is disposed even when the new directory is invalid, so at most one
            // watcher runs.
            _watcher?.Dispose();
            _watcher = null;
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory)) return;

            // The watcher covers only the directory's top level, and its events arrive on pool
            // threads.
            _watcher = new FileSystemWatcher(directory);
            _watcher.Created += (s, e) => RefreshFolderTreeLater();
            _watcher.Deleted += (s, e) => RefreshFolderTreeLater();
            _watcher.Renamed += (s, e) => RefreshFolderTreeLater();
            _watcher.EnableRaisingEvents = true;
        }

        private void RefreshFolderTreeLater()
        {
            CancellationTokenSource cts;
            // The lock is needed because watcher events can fire on several threads at once.
            lock (_debounceLock)
            {
                // 続けて来た通知はまとめて1回にする
                _debounceCts?.Cancel();
                cts = _debounceCts = new CancellationTokenSource();
            }
            // Each notification cancels the pending delay, so only the last one in a burst
            // refreshes. For example, ten files copied within 200 ms give one refresh about 500 ms
            // after the last one. The refresh itself is sent to the UI thread.
            Task.Delay(500, cts.Token).ContinueWith(t =>
            {
                if (!t.IsCanceled) Dispatcher.InvokeAsync(() => RefreshFolderTree());
            }, TaskScheduler.Default);
        }

        #endregion

        #region メニュー・ボタン

        private void btnLine_Click(object sender, RoutedEventArgs e)
        {
            viewModel.CurrentMode = CanvasMode.None;              // まずリセット
            viewModel.CurrentMode = CanvasMode.Line;              // モード切り替え
        }

        private void HistoryItem_Click(object sender, RoutedEventArgs e)
        {
            if (viewModel.PageVM.SelectedPage == null)
            {
                MessageBox.Show("ページが選択されていません");
                return;
            }
            // The menu header is taken as a file name in the temp folder, so a saved OCR result is
            // placed again without calling the service.
            string file = Path.Combine(AppPaths.tempDir, ((MenuItem)sender).Header.ToString()!);
            if (!File.Exists(file)) return;

            RUNOCR(File.ReadAllText(file), viewModel.PageVM.SelectedPage.Rotation);
        }

        private void PaperSize_Click(object sender, RoutedEventArgs e)
        {
            PopupMenuAddPage.IsOpen = false;
            try
            {
                // The button's caption is passed as the paper size; any exception from
                // MakeBlankPage is shown, not thrown.
                viewModel.MakeBlankPage(((Button)sender).Content.ToString()!);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        private void menuitem_about_Click(object sender, RoutedEventArgs e)
        {
            new aboutWindow(viewModel.bFreeLicense) { Owner = this }.ShowDialog();
            // 登録・解除の結果をライセンスファイルから確認し直す
            viewModel.CheckLicense();
        }

        private void RefreshLicenseText()
        {
            // The label is empty when licensed and reads "Free Edition" otherwise.
            textblock_license.Text = viewModel.IsLicensed ? "" : "Free Edition";
        }

        /// <summary>
        /// この画面には PDF プレビュー（WebView2）を置いていないので、消すものは無い。
        /// </summary>
        private void clearPDFinWebview2()
        {
        }

        #endregion

        #region キャンバス

        /// <summary>
        /// 選択中ページの注釈（スタンプ・テキスト・図形）と検索ハイライトを描き直す。
        /// </summary>
        private void RedrawStampsForCurrentPage()
        {
            ClearAllAdorners(false);
            // 配置中のスタンプは消さない
            if (floatingStamp != null) canvasOverlay.Children.Add(floatingStamp);

            PageRawInfo page = viewModel.PageVM.SelectedPage;
            if (page == null) return;

            // Collects the page's IDs from the stamp, text and rectangle tables, in that order;
            // each one is redrawn from its own row.
            List<string> ids = viewModel.dataSet1.DataTableStampPlacement.Where(r => r.Field<short>("Page") == page.PageNumber).Select(r => r.ID)
                .Concat(viewModel.dataSet1.DataTableTextPlacement.Where(r => r.Field<short>("Page") == page.PageNumber).Select(r => r.ID))
                .Concat(viewModel.dataSet1.DataTableRectPlacement.Where(r => r.Field<short>("Page") == page.PageNumber).Select(r => r.ID))
                .ToList();
            int top = 0;
            foreach (string id in ids)
            {
                RedrawStampForCurrentPage(id);
                // For example, items with z-indexes 3, 9 and 5 leave zindex at 9.
                top = Math.Max(top, zindex);
            }
            // RedrawStampForCurrentPage は1件ごとに zindex を戻すので、最大値に揃える
            zindex = top;

            // PDF 自体のリンク注釈（PDF ポイント・左下原点）を、クリックでリンク先を開く枠として置く
            double scale = page.WidthPt > 0 ? imagePage.ActualWidth / page.WidthPt : 0;
            double imageX = (canvasGrid.Width - imagePage.ActualWidth) / 2;
            double imageY = (canvasGrid.Height - imagePage.ActualHeight) / 2;
            foreach (AnnotationItem a in viewModel.annotations.annotations.Where(a => a.page == page.PageNumber && a.AnnotationType == "Link" && a.RectObj != null && !string.IsNullOrEmpty(a.Target)))
            {
                var r = a.RectObj!;
                var rect = new System.Windows.Shapes.Rectangle { Width = Math.Abs(r.x2 - r.x1) * scale, Height = Math.Abs(r.y2 - r.y1) * scale, Fill = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
                LinkProperties.SetLinkTarget(rect, a.Target!);
                // Flips y, because PDF measures from the bottom. With HeightPt 792 and y values
                // 700 and 720, the top edge is (792 - 720) times the scale. Links sit one above
                // the top annotation.
                setAnnotationRectToCanvasOL(rect, imageX + Math.Min(r.x1, r.x2) * scale, imageY + (page.HeightPt - Math.Max(r.y1, r.y2)) * scale, 0, zindex + 1);
            }

            // Highlights are drawn only when the page width is known, since it sets their scale.
            if (HitsByPage.TryGetValue(page.PageNumber, out var hits) && page.WidthPt > 0)
            {
                foreach (SearchHit hit in hits)
                {
                    DrawHighlight(canvasHighlight, hit.Rect, imagePage.ActualWidth / page.WidthPt, page.HeightPt, hit);
                }
            }
        }

        /// <summary>
        /// ID の行を3つの配置テーブルから探す。
        /// </summary>
        private (DataTable? table, DataRow? row) FindPlacementRow(string? ID)
        {
            // Tables are searched in a fixed order and the first row with a matching ID is
            // returned.
            foreach (DataTable table in new DataTable[] { viewModel.dataSet1.DataTableStampPlacement, viewModel.dataSet1.DataTableTextPlacement, viewModel.dataSet1.DataTableRectPlacement })
            {
                DataRow? row = table.AsEnumerable().FirstOrDefault(r => r.Field<string>("ID") == ID);
                if (row != null) return (table, row);
            }
            return (null, null);
        }

        private void removeObject(FrameworkElement element, bool recordLog = true)
        {
            // An element without a Tag is treated as the empty ID.
            removeObject(element.Tag?.ToString() ?? "", recordLog);
        }

        /// <summary>
        /// 注釈を行ごと削除し、キャンバスから（線なら矢印も）取り除く。recordLog なら削除前の行を UNDO に記録する。
        /// </summary>
        private void removeObject(string ID, bool recordLog = true)
        {
            var (table, row) = FindPlacementRow(ID);
            if (table != null && row != null)
            {
                if (recordLog)
                {
                    // The action name follows the table, and the row's values are saved as JSON
                    // before removal, so UNDO can rebuild that single row.
                    string action = table == viewModel.dataSet1.DataTableStampPlacement ? "DeleteStamp"
                        : table == viewModel.dataSet1.DataTableTextPlacement ? "DeleteText" : "DeleteRect";
                    viewModel.undoIndex = viewModel.Add2logRow(action, table.TableName, ID, null, JsonConvert.SerializeObject(row.ItemArray));
                }
                table.Rows.Remove(row);
                viewModel.bEdited = true;
            }

            // Matching elements are copied to a list before removal, so the Children collection is
            // not changed while it is enumerated. Elements that share the ID but have no row, such
            // as arrows, are removed too.
            foreach (FrameworkElement fe in canvasOverlay.Children.OfType<FrameworkElement>().Where(fe => fe.Tag?.ToString() == ID).ToList())
            {
                if (fe is System.Windows.Shapes.Line) ClearLineThumbs();
                RemoveLinkAdorner(fe);
                ClearStampsAdorners(fe);
                canvasOverlay.Children.Remove(fe);
            }
        }

        private void changeZindex(FrameworkElement element, int newZ)
        {
            // The new z-index is always applied on screen; the row is updated only if one exists.
            Panel.SetZIndex(element, newZ);

            // 行の無い要素（Thumb・矢印・配置中スタンプ）は表示だけ
            var (_, row) = FindPlacementRow(element.Tag as string);
            if (row == null) return;
            row["zindex"] = newZ;
            viewModel.bEdited = true;
        }

        /// <summary>
        /// 選択中の注釈を1回の UNDO で削除する。
        /// </summary>
        private void deleteAnnotation()
        {
            // Falls back to the single SelectedElement when there is no multi-selection.
            List<FrameworkElement> elements = selectedElements.Count > 0 ? selectedElements.ToList() : new List<FrameworkElement> { SelectedElement };

            // The whole dataset is saved once before the loop, and each removal skips its own log,
            // so one UNDO restores every deleted item.
            viewModel.undoIndex = viewModel.Add2logRow("DeleteObject", null, null, null, JsonConvert.SerializeObject(viewModel.dataSet1));
            foreach (FrameworkElement fe in elements)
            {
                removeObject(fe, false);
            }
            ClearSelection();
        }

        /// <summary>
        /// 選択中の注釈の行を「テーブル名 TAB 行の値(JSON)」で覚える。
        /// </summary>
        private void CopyAnnotation()
        {
            List<FrameworkElement> elements = selectedElements.Count > 0 ? selectedElements.ToList() : new List<FrameworkElement> { SelectedElement };
            List<string> copied = new List<string>();
            foreach (FrameworkElement fe in elements)
            {
                // A null SelectedElement or an element without a row is skipped.
                var (table, row) = FindPlacementRow(fe?.Tag as string);
                if (row != null) copied.Add(table!.TableName + "\t" + JsonConvert.SerializeObject(row.ItemArray));
            }
            // If nothing could be copied, the previous copy buffer stays.
            if (copied.Count == 0) return;

            copyAnnotations.Clear();
            copyAnnotations.AddRange(copied);
        }

        /// <summary>
        /// コピーした注釈を現在のページに新しい ID で貼り付ける。右クリックした位置があればそこへ、
        /// 無ければ keepPosition でない限り少しずらす。
        /// </summary>
        private void PasteAnnotation(bool keepPosition)
        {
            PageRawInfo page = viewModel.PageVM.SelectedPage;
            if (copyAnnotations.Count == 0 || page == null) return;

            viewModel.undoIndex = viewModel.Add2logRow("PasteObject", null, null, null, JsonConvert.SerializeObject(viewModel.dataSet1));

            // Without a right-click point, every item moves by the same copyoffset on both axes.
            double dx = keepPosition ? 0 : copyoffset;
            double dy = dx;
            List<string> pasted = new List<string>();
            foreach (string entry in copyAnnotations)
            {
                int tab = entry.IndexOf('\t');
                // The text before the tab names the table the row is rebuilt in.
                DataTable table = viewModel.dataSet1.Tables[entry.Substring(0, tab)]!;
                DataRow row = table.NewRow();
                row.ItemArray = JsonConvert.DeserializeObject<object?[]>(entry.Substring(tab + 1))!;

                // 右クリック位置：最初の注釈の中心をそこへ移し、残りは同じだけ動かす
                if (pasted.Count == 0 && _contextClickPoint is Point p && imagePage.ActualWidth > 0)
                {
                    dx = (p.X - (canvasGrid.Width - imagePage.ActualWidth) / 2) / imagePage.ActualWidth - Convert.ToDouble(row["Left"]);
                    dy = (p.Y - (canvasGrid.Height - imagePage.ActualHeight) / 2) / imagePage.ActualHeight - Convert.ToDouble(row["Top"]);
                }

                // A fresh GUID keeps each pasted row distinct from its source and from other
                // pastes.
                string id = Guid.NewGuid().ToString();
                row["ID"] = id;
                row["Page"] = page.PageNumber;
                row["Left"] = Convert.ToDouble(row["Left"]) + dx;
                row["Top"] = Convert.ToDouble(row["Top"]) + dy;
                // 線の Width/Height は終点
                if (table.Columns.Contains("ShapeType") && row["ShapeType"].ToString() == "Line")
                {
                    // Moving both end points shifts the line without changing its length or angle.
                    row["Width"] = Convert.ToDouble(row["Width"]) + dx;
                    row["Height"] = Convert.ToDouble(row["Height"]) + dy;
                }
                // Each pasted item gets a new top z-index, so items keep their relative order
                // above existing ones.
                zindex++;
                row["zindex"] = zindex;
                table.Rows.Add(row);
                pasted.Add(id);
            }
            viewModel.bEdited = true;

            ClearSelection();
            foreach (string id in pasted)
            {
                // The pasted items become the new selection; a null element returned by the redraw
                // is skipped.
                FrameworkElement fe = RedrawStampForCurrentPage(id);
                if (fe != null) AddToSelection(fe);
            }
        }

        /// <summary>
        /// 注釈・ページ内リンクのクリック：ページ番号なら移動、URL・ファイルなら開く。
        /// </summary>
        private void HandlePdfLinkClick(string target)
        {
            if (string.IsNullOrWhiteSpace(target)) return;
            target = target.Trim();

            switch (PdfLinkHelper.DetectLinkType(target))
            {
                case "Page":
                    // A page number outside 1..page count is ignored without a message.
                    int page = int.Parse(target);
                    if (page >= 1 && page <= viewModel.PageVM.PdfPages.Count)
                    {
                        viewModel.PageVM.SelectedPageIndex = page - 1;
                    }
                    break;
                case "URI":
                    // Shell execute opens the target with the system's default handler.
                    Process.Start(new ProcessStartInfo { FileName = target, UseShellExecute = true });
                    break;
                case "File":
                    // A file: URI becomes its local path; any other text is used as a path as it
                    // stands.
                    string path = Uri.TryCreate(target, UriKind.Absolute, out Uri? uri) && uri.IsFile ? uri.LocalPath : target;
                    if (File.Exists(path))
                    {
                        Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
                    }
                    else
                    {
                        MessageBox.Show("ファイルが見つかりません。\n" + path);
                    }
                    break;
                default:
                    MessageBox.Show("リンク先を開けません。\n" + target);
                    break;
            }
        }

        /// <summary>
        /// ドラッグ量だけ表示をずらす。キャンバスはページの回転ごと回っているので、画面の向きに戻してから使う。
        /// </summary>
        private void ApplyPan(Vector delta)
        {
            // The canvas's render-transform matrix maps the drag vector to screen directions; a
            // vector ignores translation. Subtracting it makes the content follow the mouse. For
            // example, with no rotation, dragging 10 px right lowers HorizontalOffset by 10.
            delta = canvasGrid.RenderTransform.Value.Transform(delta);
            scrollViewer.ScrollToHorizontalOffset(scrollViewer.HorizontalOffset - delta.X);
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset - delta.Y);
        }

        /// <summary>
        /// Thin wrapper around FindChild, which also serves static callers.
        /// </summary>
        private T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject => FindChild<T>(parent);

        /// <summary>
        /// ビジュアルツリーを深さ優先で探し、最初に見つかった T を返す（無ければ null）。
        /// </summary>
        internal static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // The parent itself is never tested, and the first match in child order wins.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found) return found;
                T? result = FindChild<T>(child);
                if (result != null) return result;
            }
            return null;
        }

        #endregion

        #region テキスト・OCR

        /// <summary>
        /// 他のテキストが使っているフィールド名（編集中の名前は除く）。
        /// </summary>
        private List<string> ReservedFieldNames(string currentFieldName)
        {
            // Empty names and the current name are dropped, and duplicates are removed.
            return viewModel.dataSet1.DataTableTextPlacement.AsEnumerable()
                .Select(r => r.Field<string>("FieldName"))
                .Where(name => !string.IsNullOrEmpty(name) && name != currentFieldName)
                .Select(name => name!)
                .Distinct()
                .ToList();
        }

        /// <summary>
        /// 表示順のページ番号ごとに Worker の gettext で本文を取り、「--- Page N ---」の行を付けてつなぐ。
        /// silentMode でなければ処理中ウィンドウを出す。
        /// </summary>
        private async Task<string> getTextFromPages(List<int> pageNumbers, bool silentMode)
        {
            Window? progressWindow = silentMode ? null : showProgresswindow("テキスト取得中", "テキストを取得しています。しばらくお待ちください...", this);
            StringBuilder text = new StringBuilder();
            try
            {
                foreach (int pageNumber in pageNumbers)
                {
                    // Page numbers outside the list are skipped without a header.
                    if (pageNumber < 1 || pageNumber > viewModel.PageVM.PdfPages.Count) continue;

                    // Each page gets a random temporary output file, which is deleted once it has
                    // been read.
                    string output = Path.Combine(AppPaths.tempDir, Path.GetRandomFileName());
                    // 作業PDF (edit_temp_d.pdf) の中のページ番号で読む
                    if (!await viewModel.RunGetText(viewModel.tempPdfPath_d, viewModel.PageVM.PdfPages[pageNumber - 1].OriginalPageNumber, output)) continue;
                    if (!File.Exists(output)) continue;

                    // For example, page 3 adds the line "--- Page 3 ---" before its text.
                    text.Append("--- Page ").Append(pageNumber).AppendLine(" ---");
                    text.AppendLine(File.ReadAllText(output));
                    File.Delete(output);
                }
            }
            finally
            {
                if (progressWindow != null) hideProgresswindow(progressWindow);
            }
            return text.ToString();
        }

        /// <summary>
        /// OCR 結果(JSON)を確認画面で選ばせ、選んだ単位（単語・行・全文）のテキストを現在のページに置く。
        /// 1回の UNDO で元に戻せる。
        /// </summary>
        private void RUNOCR(string json, int rotation)
        {
            PageRawInfo page = viewModel.PageVM.SelectedPage;
            if (page == null) return;

            ocrSelectWindow dlg = new ocrSelectWindow(json, page, viewModel.IsLicensed, rotation) { Owner = this };
            // Cancelling, or choosing no mode, changes nothing and records no UNDO.
            if (dlg.ShowDialog() != true || dlg.SelectedMode == ocrSelectWindow.OcrMode.None) return;

            // Content takes the full-text table, Lines takes the line table, and any other mode
            // takes the word table.
            DataSet1.DataTableTextPlacementDataTable source = dlg.SelectedMode switch
            {
                ocrSelectWindow.OcrMode.Content => dlg.dataTableContent,
                ocrSelectWindow.OcrMode.Lines => dlg.dataTableLine,
                _ => dlg.dataTableWord
            };
            // An empty result is dropped before any UNDO entry is written.
            if (source.Rows.Count == 0) return;

            // One dataset snapshot covers every row added below, so a single UNDO removes them
            // all.
            viewModel.undoIndex = viewModel.Add2logRow("PasteObject", null, null, null, JsonConvert.SerializeObject(viewModel.dataSet1));

            var texts = viewModel.dataSet1.DataTableTextPlacement;
            // Field names are picked from the first free one in the sequence "hidetext_ocr_",
            // "hidetext_ocr__1", "hidetext_ocr__2" and so on. For example, three rows on an empty
            // page get exactly those three names.
            HashSet<string> names = new HashSet<string>(ReservedFieldNames(""));
            int n = 1;
            foreach (DataSet1.DataTableTextPlacementRow ocrRow in source.Rows)
            {
                DataSet1.DataTableTextPlacementRow row = texts.NewDataTableTextPlacementRow();
                // Copies every column first, then replaces the ID, the page and the field name.
                row.ItemArray = ocrRow.ItemArray;
                // OCR の ID・フィールド名は OCR 結果の中でだけ一意、ページは 1 なので付け直す
                row.ID = Guid.NewGuid().ToString();
                row.Page = (short)page.PageNumber;
                string fieldName = "hidetext_ocr_";
                while (names.Contains(fieldName))
                {
                    fieldName = $"hidetext_ocr__{n++}";
                }
                names.Add(fieldName);
                row.FieldName = fieldName;
                texts.Rows.Add(row);
            }
            viewModel.bEdited = true;

            // Redraws the page, so the new text rows appear at once.
            RedrawStampsForCurrentPage();
        }

        #endregion
    }
}
