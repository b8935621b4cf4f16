/*
 * Reverses and reapplies logged edits to the page list in viewModel.PageVM and to the object
 * tables in viewModel.dataSet1, and holds a few small window handlers. undo receives one log row
 * and switches on its Action. Page-structure actions restore whole snapshots from temp files keyed
 * by viewModel.undoIndex. Deleted or edited objects get a serialized row or DataSet back from
 * Param_JSON2, added objects are removed, and page moves and rotations run the inverse operation.
 * redo finds the DataTableLOG and DataTableRedo rows whose index is undoIndex + 1, applies the
 * after-change state, restores the page selection and advances undoIndex to that index. The rest
 * of the file adds an invoice-check text row, tracks the context-menu click point, switches to
 * ellipse drawing and updates the global font size.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PDFNET {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        /// <summary>
        /// Reverts the single log row it is given by dispatching on the row's Action column. It
        /// never changes viewModel.undoIndex, yet the temp-file paths below are built from it, so
        /// the caller must still have undoIndex equal to the index of the entry being undone.
        /// Actions that match no case leave everything unchanged.
        /// </summary>
        private void undo(DataRow row) {
            // A DBNull cell converts to an empty string through ToString, so a missing Action
            // matches no case; the ?? only covers a null result.
            string action = row["Action"].ToString() ?? string.Empty;

            // Param_JSON2 holds the state from before the change; the object cases below restore
            // from it, either as a full DataSet snapshot or as an array of column values.
            string Param1_JSON = row["Param_JSON1"].ToString() ?? string.Empty;
            string Param2_JSON = row["Param_JSON2"].ToString() ?? string.Empty;

            switch (action) {
                case "MakeBlankPage":
                    // For MakeBlankPage the ID column holds the page number of the page that was
                    // added, and the page with that PageNumber is removed. If no page has that
                    // number, nothing changes.
                    int deletePageNumber = int.Parse(row["ID"].ToString()!);
                    PageRawInfo? deletePage = viewModel.PageVM.PdfPages.FirstOrDefault(p => p.PageNumber == deletePageNumber);
                    if (deletePage != null) {
                        viewModel.PageVM.PdfPages.Remove(deletePage);
                    }
                    break;

                // 2in1 and DeletePage both restore whole snapshots from files written for this log
                // index. For example, with undoIndex 3 the pages come from LOG_Param1_3 and the
                // object tables from LOG_Param2_3 in AppPaths.tempDir.
                case "2in1":
                case "DeletePage":
                    // UNDO用JSONデータ
                    string undo_pagefilePath1 = Path.Combine(AppPaths.tempDir, $"LOG_Param1_{viewModel.undoIndex}");
                    // The object snapshot is restored before the page list, and each part is
                    // skipped independently when its file does not exist.
                    string undo_objectfilePath1 = Path.Combine(AppPaths.tempDir, $"LOG_Param2_{viewModel.undoIndex}");

                    // オブジェクトのUNDO
                    if (File.Exists(undo_objectfilePath1)) {
                        var jsonData = File.ReadAllText(undo_objectfilePath1, Encoding.UTF8);
                        // The file holds a whole DataSet serialized by Json.NET, and its table
                        // names must match those in dataSet1 to be picked up.
                        var undoDataSet = JsonConvert.DeserializeObject<DataSet>(jsonData);

                        foreach (DataTable destTable in viewModel.dataSet1.Tables) {

                            string tableName = destTable.TableName;
                            // The log and redo tables are skipped so that restoring a snapshot
                            // cannot overwrite the history being walked. Tables missing from the
                            // snapshot keep their current rows.
                            if (tableName != "DataTableLOG" &&
                                tableName != "DataTableRedo" &&
                                undoDataSet!.Tables.Contains(tableName)) {
                                DataTable sourceTable = undoDataSet.Tables[tableName];

                                // The destination is emptied and rebuilt row by row, copying
                                // columns by name, so dataSet1's own schema and column types stay
                                // in force.
                                destTable.Clear();

                                // データを追加
                                foreach (DataRow undoRow in sourceTable.Rows) {
                                    DataRow newRow = destTable.NewRow();
                                    foreach (DataColumn column in destTable.Columns) {
                                        if (sourceTable.Columns.Contains(column.ColumnName)) {
                                            // Numbers read back from JSON need not carry the typed
                                            // column's exact CLR type, so int and double columns
                                            // are converted explicitly. Other columns take the
                                            // value as is, and columns absent from the snapshot
                                            // keep the new row's defaults.
                                            if (column.DataType == typeof(int)) {
                                                newRow[column.ColumnName] = Convert.ToInt32(undoRow[column.ColumnName]);
                                            }
                                            else if (column.DataType == typeof(double)) {
                                                newRow[column.ColumnName] = Convert.ToDouble(undoRow[column.ColumnName]);
                                            }
                                            else {
                                                newRow[column.ColumnName] = undoRow[column.ColumnName];
                                            }
                                        }
                                    }
                                    destTable.Rows.Add(newRow);
                                }
                            }
                        }
                    }

                    // ページのUNDO
                    if (File.Exists(undo_pagefilePath1)) {
                        var jsonData = File.ReadAllText(undo_pagefilePath1, Encoding.UTF8);
                        var undoPageVM = JsonConvert.DeserializeObject<PageViewModel>(jsonData);

                        // The existing PdfPages collection is emptied and refilled instead of
                        // being replaced, so anything holding that collection object sees the
                        // restored pages.
                        viewModel.PageVM.PdfPages.Clear();
                        foreach (var p in undoPageVM!.PdfPages) {
                            viewModel.PageVM.PdfPages.Add(p);
                        }
                        // Whether or not the page file exists, the case ends here.
                        break;
                    }


                    break;
                // Undoing a downward move: ID holds a JSON list of 1-based page numbers, each used
                // as PdfPages[pg - 1]. For example, [3,5] selects the third and fifth pages; a
                // number outside the list's range throws.
                case "PageDown":
                    List<int> selpage_page_down = JsonConvert.DeserializeObject<List<int>>(row["ID"].ToString()!)!;
                    if (selpage_page_down.Count > 0) {
                        viewModel.PageVM.SelectedPages.Clear();
                        foreach (int pg in selpage_page_down) {
                            viewModel.PageVM.SelectedPages.Add(viewModel.PageVM.PdfPages[pg - 1]);
                        }
                        // The pages are sorted ascending for MoveUp, which is the opposite of the
                        // descending order redo uses with MoveDown for the same action.
                        List<PageRawInfo> selectedItems = viewModel.PageVM.SelectedPages.OrderBy(pg => pg.PageNumber).ToList();
                        MoveUp(selectedItems);
                    }
                    break;

                // Undoing an upward move mirrors PageDown: the same pages are selected, sorted by
                // descending PageNumber and passed to MoveDown.
                case "PageUp":
                    List<int> selpage_page_up = JsonConvert.DeserializeObject<List<int>>(row["ID"].ToString()!)!;
                    if (selpage_page_up.Count > 0) {
                        viewModel.PageVM.SelectedPages.Clear();
                        foreach (int pg in selpage_page_up) {
                            viewModel.PageVM.SelectedPages.Add(viewModel.PageVM.PdfPages[pg - 1]);
                        }
                        List<PageRawInfo> selectedItems = viewModel.PageVM.SelectedPages.OrderByDescending(pg => pg.PageNumber).ToList();
                        MoveDown(selectedItems);
                    }
                    break;
                case "RotatePage":
                    // ID holds the JSON list of 1-based page numbers that were rotated.
                    List<int> selpage = JsonConvert.DeserializeObject<List<int>>(row["ID"].ToString()!)!;
                    if (selpage.Count > 0) {
                        viewModel.PageVM.SelectedPages.Clear();
                        foreach (int pg in selpage) {
                            viewModel.PageVM.SelectedPages.Add(viewModel.PageVM.PdfPages[pg - 1]);
                        }
                        // Redo rotates by 90, so a further 270 brings a page back to its earlier
                        // angle. For example, a page moved from 0 to 90 ends at 360, the same
                        // orientation.
                        viewModel.PageVM.RotateSelectedPage(270); // Rotate -90°

                    }
                    break;
                // For DeleteObject and PasteObject, Param2_JSON holds a serialized DataSet of the
                // object tables from before the change, restored with the same clear-and-copy loop
                // as the snapshot files.
                case "DeleteObject":
                case "PasteObject":
                    if (!string.IsNullOrEmpty(Param2_JSON)) {
                        DataSet? undoDataSet = JsonConvert.DeserializeObject<DataSet>(Param2_JSON);

                        foreach (DataTable destTable in viewModel.dataSet1.Tables) {

                            string tableName = destTable.TableName;
                            if (tableName != "DataTableLOG" &&
                                tableName != "DataTableRedo" &&
                                undoDataSet!.Tables.Contains(tableName)) {
                                DataTable sourceTable = undoDataSet.Tables[tableName];

                                destTable.Clear();

                                // データを追加
                                foreach (DataRow undoRow in sourceTable.Rows) {
                                    DataRow newRow = destTable.NewRow();
                                    foreach (DataColumn column in destTable.Columns) {
                                        if (sourceTable.Columns.Contains(column.ColumnName)) {
                                            if (column.DataType == typeof(int)) {
                                                newRow[column.ColumnName] = Convert.ToInt32(undoRow[column.ColumnName]);
                                            }
                                            else if (column.DataType == typeof(double)) {
                                                newRow[column.ColumnName] = Convert.ToDouble(undoRow[column.ColumnName]);
                                            }
                                            else {
                                                newRow[column.ColumnName] = undoRow[column.ColumnName];
                                            }
                                        }
                                    }
                                    destTable.Rows.Add(newRow);
                                }
                            }
                        }
                    }

                    // All objects on the current page are redrawn, because any number of rows may
                    // have changed. This also runs when Param2_JSON is empty.
                    RedrawStampsForCurrentPage(); // ページ移動後の再描画
                    break;
                case "MoveObject":
                    // For MoveObject, TableName and ID locate the moved row, and Param_JSON1 holds
                    // the source page as plain integer text.
                    string movepage_tableName = row["TableName"].ToString()!;
                    string movepage_ID = row["ID"].ToString()!;
                    string ParamFrompage = row["Param_JSON1"].ToString()!;
                    // The lookup reads the ID column as a string; if no row matches, the page is
                    // left alone but the object is still redrawn.
                    DataRow? frompage_row = viewModel.dataSet1.Tables[movepage_tableName].AsEnumerable().FirstOrDefault(r => r.Field<string>("ID") == movepage_ID);
                    if (frompage_row != null) {
                        // int.Parse throws if Param_JSON1 is not an integer string.
                        frompage_row["Page"] = int.Parse(ParamFrompage);
                    }
                    RedrawStampForCurrentPage(movepage_ID);

                    break;
                case "DeleteText":
                case "DeleteRect":
                case "DeleteStamp":
                    // Deleted text, rectangle and stamp rows come back from Param2_JSON, an array
                    // of the row's column values in column order.
                    string rec_tableName = row["TableName"].ToString()!;
                    string rec_ID = row["ID"].ToString()!;

                    if (!string.IsNullOrEmpty(Param2_JSON)) {
                        var value = JsonConvert.DeserializeObject<object[]>(Param2_JSON)!;
                        DataRow? existingRow = viewModel.dataSet1.Tables[rec_tableName].AsEnumerable().FirstOrDefault(r => r.Field<string>("ID") == rec_ID);

                        // If the row no longer exists it is re-added from the array. Otherwise
                        // each column is overwritten by position, so the array needs at least
                        // Columns.Count entries.
                        if (existingRow == null) {
                            viewModel.dataSet1.Tables[rec_tableName].Rows.Add(value);
                        }
                        else {
                            for (int i = 0; i < viewModel.dataSet1.Tables[rec_tableName].Columns.Count; i++) {
                                existingRow[i] = value[i];
                            }
                        }
                        RedrawStampForCurrentPage(rec_ID);
                        break;
                    }
                    break;
                // An added object is undone by removing it by ID alone; the table name does not
                // take part.
                case "AddEllipse":
                case "AddStamp":
                case "AddText":
                case "AddRect":
                case "AddLine":
                    string add_tableName = row["TableName"].ToString()!;
                    string add_ID = row["ID"].ToString()!;
                    removeObject(add_ID, false);
                    break;
                // Edits are undone by writing the pre-edit column values back by position. If the
                // row is not found, nothing is written, but the object is still redrawn.
                case "EditText":
                case "EditRect":
                case "EditLine":
                case "EditStamp":
                    string edit_tableName = row["TableName"].ToString()!;
                    string edit_ID = row["ID"].ToString()!;
                    if (!string.IsNullOrEmpty(Param2_JSON)) {
                        var value = JsonConvert.DeserializeObject<object[]>(Param2_JSON)!;
                        DataRow? edit_row = viewModel.dataSet1.Tables[edit_tableName].AsEnumerable().FirstOrDefault(r => r.Field<string>("ID") == edit_ID);

                        if (edit_row != null) {
                            for (int i = 0; i < viewModel.dataSet1.Tables[edit_tableName].Columns.Count; i++) {
                                edit_row[i] = value[i];
                            }
                        }

                        RedrawStampForCurrentPage(edit_ID);
                    }

                    break;
            }





        }

        /// <summary>
        /// Menu entry point for redo; undo is reached from elsewhere.
        /// </summary>
        private void menuitem_redo_click(object sender, RoutedEventArgs e) {
            redo();
        }

        /// <summary>
        /// Reapplies the next logged step. It requires both a DataTableLOG row and a DataTableRedo
        /// row with index undoIndex + 1; if either is missing it returns with nothing changed. For
        /// example, at undoIndex 4 both tables must hold index 5.
        /// </summary>
        private void redo() {

            // The selected page index is captured before pages can change, so the selection can be
            // restored at the end.
            int? selectedIndex = viewModel.PageVM.SelectedPageIndex;

            if (viewModel.dataSet1.DataTableLOG.Rows.Count == 0) {
                return;
            }

            // The cast assumes the index column holds boxed ints. The log row supplies the action
            // and identifiers, and the redo row supplies the after-change data.
            DataSet1.DataTableLOGRow? targetRow = viewModel.dataSet1.DataTableLOG.AsEnumerable().FirstOrDefault(r => (int)r["index"] == viewModel.undoIndex + 1);
            if (targetRow == null) {
                return;
            }

            var targetRedoRow = viewModel.dataSet1.DataTableRedo.AsEnumerable().FirstOrDefault(r => (int)r["index"] == viewModel.undoIndex + 1);
            if (targetRedoRow == null) {
                return;
            }

            string redo_action = targetRow["Action"].ToString()!;
            switch (redo_action) {
                case "MakeBlankPage":
                    // For MakeBlankPage, the log row's Param_JSON1 holds the serialized
                    // PageRawInfo of the added page. It is appended at the end and the pages are
                    // renumbered.
                    string undoParam1 = targetRow["Param_JSON1"].ToString()!;
                    if (!string.IsNullOrEmpty(undoParam1)) {
                        var pageToRestore = JsonConvert.DeserializeObject<PageRawInfo>(undoParam1);
                        viewModel.PageVM.PdfPages.Add(pageToRestore!);
                        viewModel.PageVM.UpdatePageNumbers(true);
                    }

                    break;
                case "DeletePage":
                case "2in1":
                    // REDO用JSONデータ
                    string redo_pagefilePath1 = Path.Combine(AppPaths.tempDir, $"Redo_Param1_{viewModel.undoIndex + 1}");
                    string redo_objectfilePath1 = Path.Combine(AppPaths.tempDir, $"Redo_Param2_{viewModel.undoIndex + 1}");

                    // オブジェクトのREDO
                    if (File.Exists(redo_objectfilePath1)) {
                        var jsonData = File.ReadAllText(redo_objectfilePath1, Encoding.UTF8);
                        // The object tables are rebuilt exactly as in undo, leaving the log and
                        // redo tables untouched.
                        var undoDataSet = JsonConvert.DeserializeObject<DataSet>(jsonData);

                        foreach (DataTable destTable in viewModel.dataSet1.Tables) {

                            string tableName = destTable.TableName;
                            if (tableName != "DataTableLOG" &&
                                tableName != "DataTableRedo" &&
                                undoDataSet!.Tables.Contains(tableName)) {
                                DataTable sourceTable = undoDataSet.Tables[tableName];

                                destTable.Clear();

                                // データを追加
                                foreach (DataRow undoRow in sourceTable.Rows) {
                                    DataRow newRow = destTable.NewRow();
                                    foreach (DataColumn column in destTable.Columns) {
                                        if (sourceTable.Columns.Contains(column.ColumnName)) {
                                            if (column.DataType == typeof(int)) {
                                                newRow[column.ColumnName] = Convert.ToInt32(undoRow[column.ColumnName]);
                                            }
                                            else if (column.DataType == typeof(double)) {
                                                newRow[column.ColumnName] = Convert.ToDouble(undoRow[column.ColumnName]);
                                            }
                                            else {
                                                newRow[column.ColumnName] = undoRow[column.ColumnName];
                                            }
                                        }
                                    }
                                    destTable.Rows.Add(newRow);
                                }
                            }
                        }
                    }

                    // ページのREDO
                    if (File.Exists(redo_pagefilePath1)) {
                        var jsonData = File.ReadAllText(redo_pagefilePath1, Encoding.UTF8);
                        var redoPageVM = JsonConvert.DeserializeObject<PageViewModel>(jsonData);

                        // The page list is refilled in place from the after-change snapshot.
                        viewModel.PageVM.PdfPages.Clear();
                        foreach (var p in redoPageVM!.PdfPages) {
                            viewModel.PageVM.PdfPages.Add(p);
                        }
                        break;
                    }


                    break;

                // Redoing a downward move reads its JSON page list from the log row's TableName
                // column and replays MoveDown with the pages in descending order.
                case "PageDown":
                    List<int> selpage_page_down = JsonConvert.DeserializeObject<List<int>>(targetRow["TableName"].ToString()!)!;
                    if (selpage_page_down.Count > 0) {
                        viewModel.PageVM.SelectedPages.Clear();
                        foreach (int pg in selpage_page_down) {
                            viewModel.PageVM.SelectedPages.Add(viewModel.PageVM.PdfPages[pg - 1]);
                        }
                        List<PageRawInfo> selectedItems = viewModel.PageVM.SelectedPages.OrderByDescending(pg => pg.PageNumber).ToList();
                        MoveDown(selectedItems);
                    }
                    break;

                case "PageUp":
                    // Redoing an upward move reads the list from TableName as well and replays
                    // MoveUp with the pages in ascending order.
                    List<int> selpage_page_up = JsonConvert.DeserializeObject<List<int>>(targetRow["TableName"].ToString()!)!;
                    if (selpage_page_up.Count > 0) {
                        viewModel.PageVM.SelectedPages.Clear();
                        foreach (int pg in selpage_page_up) {
                            viewModel.PageVM.SelectedPages.Add(viewModel.PageVM.PdfPages[pg - 1]);
                        }
                        List<PageRawInfo> selectedItems = viewModel.PageVM.SelectedPages.OrderBy(pg => pg.PageNumber).ToList();
                        MoveUp(selectedItems);
                    }
                    break;
                case "RotatePage":
                    // The rotated pages come from the ID column, and each one turns by 90 again.
                    List<int> selpage = JsonConvert.DeserializeObject<List<int>>(targetRow["ID"].ToString()!)!;
                    if (selpage.Count > 0) {
                        viewModel.PageVM.SelectedPages.Clear();
                        foreach (int pg in selpage) {
                            viewModel.PageVM.SelectedPages.Add(viewModel.PageVM.PdfPages[pg - 1]);
                        }
                        viewModel.PageVM.RotateSelectedPage(90);

                    }
                    break;
                case "DeleteObject":
                case "PasteObject":
                    // The after-change DataSet snapshot comes from the redo row, not the log row.
                    string Param2_JSON = targetRedoRow["Param_JSON2"].ToString()!;
                    if (!string.IsNullOrEmpty(Param2_JSON)) {
                        DataSet? undoDataSet = JsonConvert.DeserializeObject<DataSet>(Param2_JSON);

                        foreach (DataTable destTable in viewModel.dataSet1.Tables) {

                            string tableName = destTable.TableName;
                            if (tableName != "DataTableLOG" &&
                                tableName != "DataTableRedo" &&
                                undoDataSet!.Tables.Contains(tableName)) {
                                DataTable sourceTable = undoDataSet.Tables[tableName];

                                destTable.Clear();

                                // データを追加
                                foreach (DataRow undoRow in sourceTable.Rows) {
                                    DataRow newRow = destTable.NewRow();
                                    foreach (DataColumn column in destTable.Columns) {
                                        if (sourceTable.Columns.Contains(column.ColumnName)) {
                                            if (column.DataType == typeof(int)) {
                                                newRow[column.ColumnName] = Convert.ToInt32(undoRow[column.ColumnName]);
                                            }
                                            else if (column.DataType == typeof(double)) {
                                                newRow[column.ColumnName] = Convert.ToDouble(undoRow[column.ColumnName]);
                                            }
                                            else {
                                                newRow[column.ColumnName] = undoRow[column.ColumnName];
                                            }
                                        }
                                    }
                                    destTable.Rows.Add(newRow);
                                }
                            }
                        }
                    }

                    RedrawStampsForCurrentPage(); // ページ移動後の再描画
                    break;
                case "MoveObject":
                    string movepage_tableName = targetRow["TableName"].ToString()!;
                    string movepage_ID = targetRow["ID"].ToString()!;
                    // The destination page for the move is stored in the redo row's Param_JSON1.
                    string ParamTopage = targetRedoRow["Param_JSON1"].ToString()!;
                    DataRow? frompage_row = viewModel.dataSet1.Tables[movepage_tableName].AsEnumerable().FirstOrDefault(r => r.Field<string>("ID") == movepage_ID);
                    if (frompage_row != null) {
                        frompage_row["Page"] = int.Parse(ParamTopage);
                    }
                    RedrawStampForCurrentPage(movepage_ID);

                    break;
                case "DeleteText":
                case "DeleteRect":
                case "DeleteStamp":
                    // A redone deletion simply removes the object again by ID.
                    string rec_tableName = targetRow["TableName"].ToString()!;
                    string rec_ID = targetRow["ID"].ToString()!;
                    removeObject(rec_ID, false);
                    break;
                case "AddEllipse":
                case "AddStamp":
                case "EditText":
                case "EditRect":
                case "EditLine":
                case "AddText":
                case "AddRect":
                case "AddLine":
                case "EditStamp":
                    // Adds and edits share one path: the redo row's Param_JSON2 holds the full
                    // after-change column values.
                    string redo_Param2_JSON = targetRedoRow["Param_JSON2"].ToString()!;
                    string redo_tableName = targetRow["TableName"].ToString()!;
                    string ID = targetRow["ID"].ToString()!;
                    if (!string.IsNullOrEmpty(redo_Param2_JSON)) {
                        var value = JsonConvert.DeserializeObject<object[]>(redo_Param2_JSON)!;
                        // This lookup compares ID.ToString(), whereas undo uses Field<string>;
                        // both match the same string IDs.
                        DataRow? existingRow = viewModel.dataSet1.Tables[redo_tableName].AsEnumerable().FirstOrDefault(p => p["ID"].ToString() == ID);
                        // An existing row is overwritten by position. When the row is missing, as
                        // it is after undo removed an added object, the values are inserted as a
                        // new row.
                        if (existingRow != null) {
                            for (int i = 0; i < viewModel.dataSet1.Tables[redo_tableName].Columns.Count; i++) {
                                existingRow[i] = value[i];
                            }


                        }
                        else {
                            viewModel.dataSet1.Tables[redo_tableName].Rows.Add(value);
                        }

                        RedrawStampForCurrentPage(ID);
                    }
                    break;
                default:

                    break;
            }
            // selectedIndex is 0-based and PageNumber is 1-based, so page selectedIndex + 1 is
            // reselected. If pages were removed, the last page is chosen instead; for example,
            // index 5 with 4 pages selects page 4.
            if (selectedIndex != null) {
                if (selectedIndex + 1 > viewModel.PageVM.PdfPages.Count) {
                    viewModel.PageVM.SelectedPage = viewModel.PageVM.PdfPages.FirstOrDefault(p => p.PageNumber == viewModel.PageVM.PdfPages.Count)!;
                }
                else {
                    viewModel.PageVM.SelectedPage = viewModel.PageVM.PdfPages.FirstOrDefault(p => p.PageNumber == selectedIndex + 1)!;

                }
            }


            // undoIndex becomes the redo row's index, which is undoIndex + 1. This also happens
            // when the action matched no case.
            viewModel.undoIndex = int.Parse(targetRedoRow["index"].ToString()!);
        }

        /// <summary>
        /// Records where the right-click happened on canvasGrid, in canvasGrid coordinates, for use
        /// by context-menu commands.
        /// </summary>
        private void canvasGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e) {
            _contextClickPoint = Mouse.GetPosition(canvasGrid);
        }
        /// <summary>
        /// Clears the stored point when a root menu is pressed, so later handlers see no canvas
        /// position.
        /// </summary>
        private void rootmenu_PreviewMouseDown(object sender, MouseButtonEventArgs e) {
            _contextClickPoint = null;
        }

        /// <summary>
        /// Runs invoice-number recognition on the selected page, then shows a confirmation dialog
        /// prefilled with ocrInvoiceNumber, which is read only after the await completes.
        /// </summary>
        private async void button_invoiceCheck_Click(object sender, RoutedEventArgs e) {
            await readInvoiceNumber(viewModel.PageVM.SelectedPage.PageNumber);

            InvoiceCheckWindow dialog = new InvoiceCheckWindow();
            dialog.textboxInvoice.Text = ocrInvoiceNumber;
            if (dialog.ShowDialog() == true) {
                // OKクリック時に、ダイアログから入力値を取得

                string invoicenumber = dialog.textboxInvoice.Text;
                // On OK, the confirmed number is written into a fixed confirmation caption that
                // becomes a new text placement on the page.
                string text_value = "✓ 適格請求書番号確認済：" + invoicenumber;
                // 当該ページ表示画像に文字列を貼り付ける
                double fontsize = 10 * 96.0 / 72;
                double in_opacity = 0.5;

                // 太字・斜体・文字色・背景色を反映したTextBlockを作成
                SolidColorBrush textcolor = new SolidColorBrush(Colors.White);
                SolidColorBrush backcolor = new SolidColorBrush(Colors.LightCoral);
                TextBlock textblock = new TextBlock {
                    Text = text_value,
                    FontFamily = viewModel.WordVM.FontFamily,
                    FontSize = fontsize,
                    Foreground = textcolor,
                    FontWeight = viewModel.WordVM.FontWeight,    // Bold 選択時は太字
                    FontStyle = viewModel.WordVM.FontStyle,     // Italic 選択時は斜体
                    TextDecorations = viewModel.WordVM.TextBoxTextDecorations, // 下線選択時は下線を付与
                    Background = backcolor,
                    LineHeight = fontsize * viewModel.WordVM.LineSpacing,  // 行間に比例して調整
                    LineStackingStrategy = System.Windows.LineStackingStrategy.BlockLineHeight,
                    Opacity = in_opacity,
                };

                // 配置情報（ページ左上 (0,0) を基準）
                string id = Guid.NewGuid().ToString();
                double left = (canvasGrid.Width - imagePage.ActualWidth) / 2;
                double top = (canvasGrid.Height - imagePage.ActualHeight) / 2;


                // The shared zindex counter is incremented first, so the new row gets a value one
                // higher than any the counter gave before.
                zindex++;
                // These fixed values are what get stored in the row's Left and Top columns.
                float left_mm = 0.2f;
                float top_mm = 0.05f;
                // Packs the colour into a signed ARGB int. White gives A=R=G=B=255, which is
                // 0xFFFFFFFF and reads as -1, because alpha 255 shifted by 24 fills the sign bit.
                int color_argb = (textcolor.Color.A << 24) | (textcolor.Color.R << 16) | (textcolor.Color.G << 8) | textcolor.Color.B;
                int backcolor_argb = (backcolor.Color.A << 24) | (backcolor.Color.R << 16) | (backcolor.Color.G << 8) | backcolor.Color.B;

                // The stored row, not the TextBlock built above, is what defines the placed text.
                // Its font, size and colours are written as fixed values.
                var in_row = viewModel.dataSet1.DataTableTextPlacement.NewDataTableTextPlacementRow();
                in_row.ID = id;
                in_row.Left = left_mm;
                in_row.Top = top_mm;
                in_row.Style = 0;
                // The page number is narrowed to short to fit the Page column.
                in_row.Page = (short)(viewModel.PageVM.SelectedPage.PageNumber);
                in_row.URL = "";
                in_row.Text = text_value;
                in_row.Font = "Meiryo";
                in_row.Size = 10;
                in_row.Style = 0;
                in_row.ColorARGB = color_argb;
                in_row.BackColorARGB = backcolor_argb;
                in_row.Width = 250;
                in_row.Height = 20;
                in_row.Rotation = 0;
                in_row.zindex = zindex;
                viewModel.dataSet1.DataTableTextPlacement.Rows.Add(in_row);

                // Only the newly added object is redrawn, looked up by its fresh GUID.
                RedrawStampForCurrentPage(id);
            }
        }
        /// <summary>
        /// The mode is set to None first, so assigning DrawEllipse is always a real change even
        /// when that mode is already active.
        /// </summary>
        private void btnEllipse_Click(object sender, RoutedEventArgs e) {
            viewModel.CurrentMode = CanvasMode.None;              // まずリセット
            viewModel.CurrentMode = CanvasMode.DrawEllipse;       // モード切り替え
        }
        /// <summary>
        /// Updates the GlobalFontSize resource and checks the menu item whose header text equals
        /// newSize.ToString(). For example, 12.0 gives "12". Items that do not match are left as
        /// they are.
        /// </summary>
        private void ChangeFontSize(double newSize) {
            // Resource の値を更新
            this.Resources["GlobalFontSize"] = newSize;
            foreach (MenuItem item in menuitemFontsize.Items) {
                if (item.Header.ToString() == newSize.ToString()) {
                    item.IsChecked = true;
                    break;
                }
            }
        }
    }
}
