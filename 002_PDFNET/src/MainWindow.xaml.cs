/*
 * Main window of a PDF viewer and editor: it creates the temp folders, wires tree, page list, key
 * and mode events to the shared view model, and turns user actions into view-model calls. Picking
 * a path in the tree resets the document with NewDocument and then hands the path to
 * HandlePathSelected, with a progress window shown meanwhile. Picking a page loads it if it has
 * not been rendered yet, copies its size and clear options into the view model and recomputes the
 * zoom. Mode changes switch hit testing on the overlay children on and off, and a backup
 * dictionary holds the old flags. The adorner helpers share selectedElements, SelectedElement and
 * currentAdorner, and they remove adorners before clearing canvasOverlay and canvasHighlight.
 */
using BarcodeStandard;
using Microsoft.VisualBasic;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PdfiumViewer;
using QRCoder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Printing;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using UglyToad.PdfPig.Content;

using WPFClipboard = System.Windows.Clipboard;
using WPFColor = System.Windows.Media.Color;
using PdfDocument = PdfiumViewer.PdfDocument;
using WinFormsPrintDocument = System.Drawing.Printing.PrintDocument;
using Path = System.IO.Path;


namespace PDFNET
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The same instance is the DataContext of the window and of the tree control, and its
        /// PageVM is the DataContext of the page list, so every part of the window reads and writes
        /// one state.
        /// </summary>
        public mainViewModel viewModel = new mainViewModel();  // ViewModelの取得


        /// <summary>
        /// Holds each overlay child's IsHitTestVisible value from just before DisableStampHitTest
        /// turned it off; it is empty whenever hit testing is not disabled.
        /// </summary>
        Dictionary<UIElement, bool> hitTestBackup
            = new Dictionary<UIElement, bool>();

        /// <summary>
        ///  ページ読込タスク
        /// </summary> 
        Task previousPageReadTask = Task.CompletedTask;
        private CancellationTokenSource? pageReadCts;
        private int zindex = 0;

        private DispatcherTimer? _licenseTimer;


        #region  プロパティ

        AdornerLayer? adornerLayer;
        ResizeAdorner? currentAdorner;


        // 選択ストローク（①）
        List<FrameworkElement> selectedElements = new();

        // テキストグループ（②）
        List<FrameworkElement> floatingStampTexts = new();

        // ドラッグ基準点（絶対座標）
        Point? dragStart = null;

        // 各オブジェクトの起動時 Offset
        Dictionary<FrameworkElement, Point> initialOffsets = new();

        string strMani = "";


        bool isMouseDown = false;
        FrameworkElement? clickedElement;

        /// <summary>
        /// Set to null by both ClearStampsAdorners overloads, along with currentAdorner, whenever
        /// the element it refers to loses its selection.
        /// </summary>
        private FrameworkElement SelectedElement;

        bool stampsLoaded = false;

        // ドラッグ用
        private Image? floatingStamp;
        double startOffsetX;
        double startOffsetY;

        // --- 直線
        List<Thumb> lineThumbs = new(); // pointPreview でThumbを格納しているので、Lineはリストに格納できない
        List<Thumb> points = new List<Thumb>();
        List<Line> lines = new List<Line>();

        // --- 矩形
        Point RectStartPoint;    // 矩形描画の開始点
        Rectangle? tempRect;    // 仮矩形

        // --- 円
        Point EllipseStartPoint;      // 円描画の開始点
        Ellipse? tempEllipse;         // 仮円

        // --- 線
        Line? previewLine;                // 線描画の始点


        // ------- PDF座標のテキスト入力の時
        RectanglePropertyWindow? _rectEditor;    //矩形編集フォームへの参照
                                                 // 新規：矩形レイヤー群（OCRハイライト矩形を一括で消すため）
        List<System.Windows.Shapes.Rectangle> _ocrRectangles = new();

        StampPropertyWindow? _stampEditor;

        // PDFページ
        private readonly object _debounceLock = new();
        List<string> copyAnnotations = new List<string>();  // コピーアノテーション

        private FileSystemWatcher? _watcher;
        private CancellationTokenSource? _debounceCts;

        private CancellationTokenSource? _cts;
        private int PdfOutputSettingIndex;
        private Point? _contextClickPoint;

        public string startupFile = "";
        private float copyoffset = 0.02f;
        private bool isInitializing = true;
        private string originalValue = "";
        /// <summary>
        /// Has three states: a matched invoice number, null when the page was read and held none,
        /// and "" when nothing has been read or reading failed.
        /// </summary>
        private string? ocrInvoiceNumber = "";

        #endregion

        #region 検索結果
        bool isChildDragging = false;
        private DropTargetWindow? _dropTarget;

        public WindowState _lastState;

        private double _droptargetTop;
        private double _droptargetLeft;

        bool manipulationOccurred = false;
       
        private string _searchText = "";
        private List<SearchHit> AllHits = new List<SearchHit>();
        /// <summary>
        /// Search hits grouped by page number; ClearHighLight empties it only when clearHits is
        /// true.
        /// </summary>
        private Dictionary<int, List<SearchHit>> HitsByPage = new();
        #endregion

        private LinePropertyWindow? _lineEditor;

        public MainWindow()
        {
            // Both temp folders are created before any handler can render or stamp into them;
            // DeleteTempFiles later recreates only tempDir.
            InitializeComponent();

            // temp 初期化
            if (!Directory.Exists(AppPaths.tempStampPath))
            {
                Directory.CreateDirectory(AppPaths.tempStampPath);
            }

            if (!Directory.Exists(AppPaths.tempDir))
            {
                Directory.CreateDirectory(AppPaths.tempDir);
            }              
            

            // どこかをクリックした時
            this.PreviewMouseDown += MainWindow_PreviewMouseDown;


            // 通常イベント
            viewModel.PageVM.PageSelectionChanged += OnPageSelectionChanged; // ViewModel → MainWindow通知
            usercontrol_treeview.PathSelected += OnTreePathSelected;
            usercontrol_treeview.EditPdfNetRequested += OnEditPdfNetRequested;

            // A second PropertyChanged handler is added further down for FirstFileName, so both
            // run on every property change.
            viewModel.PropertyChanged += ViewModel_PropertyChanged;

            //　キーイベント
            this.PreviewKeyDown += MainWindow_PreviewKeyDown;
            this.PreviewKeyUp += MainWindow_PreviewKeyUp; ;
            this.KeyDown += MainWindow_KeyDown;

            //DataContext割り当て
            usercontrol_treeview.DataContext = viewModel;
            pagelistview_usercontrol.DataContext = viewModel.PageVM;

            // ページ一覧で選択された時（未読込ページはここで読み込む）
            pagelistview_usercontrol.ItemSelected += item =>
            {
                // Adorners belong to the page being left, so they are removed before another page
                // is loaded.
                ClearAllAdorners(true);

                PageRawInfo selected = viewModel.PageVM.SelectedPage;
                // A null selection means the list raised the event without a resolved page, so the
                // page to load comes from the user instead.
                if (selected == null)
                {
                    int pageNumber = 1;
                    if (int.TryParse(Interaction.InputBox("読込ページ番号を入力してください", "遅延ロードエラー", "1"), out pageNumber))
                    {
                        if (pageNumber < 1)
                        {
                            pageNumber = 1;
                        }
                        else if (pageNumber > viewModel.PageVM.PdfPages.Count)
                        {
                            pageNumber = viewModel.PageVM.PdfPages.Count;
                        }
                    }
                    else
                    {
                        pageNumber = 1;
                    }

                    // Runs only when the list has no selected page: the user is asked for a page
                    // number, and anything that is not an integer or is below 1 becomes 1; a number
                    // past the page count becomes the last page.
                    PageRawInfo page = viewModel.PageVM.RunWorkerPage(viewModel.tempPdfPath_d, "", pageNumber);
                    // Page numbers are 1-based, so input 3 fills slot 2; UpdatePageNumbers(true)
                    // then renumbers the list around the newly loaded entry.
                    viewModel.PageVM.PdfPages[pageNumber - 1] = page;
                    viewModel.PageVM.UpdatePageNumbers(true);
                    viewModel.PageVM.SelectedPage = page;
                }
                else if (selected.ImagePath == null)
                {
                    // A null ImagePath marks a page that has not been rendered yet; it is rendered
                    // from its original page number but keeps its current position number. Unlike
                    // the branch above, the list slot is not replaced; only SelectedPage points to
                    // the new object.
                    PageRawInfo page = viewModel.PageVM.RunWorkerPage(viewModel.tempPdfPath_d, "", selected.OriginalPageNumber);
                    page.PageNumber = selected.PageNumber;
                    viewModel.PageVM.SelectedPage = page;
                }

                // The zoom is recomputed from the newly selected page's size on every selection,
                // whichever branch ran.
                viewModel.Zoom = UpdatePageScale();
            };

            this.DataContext = viewModel;

            viewModel.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(mainViewModel.FirstFileName))
                {
                    string fileName = "";
                    try
                    {
                        // Path.GetFileName can throw on a malformed path; the message box reports
                        // it and the title then becomes an empty string.
                        fileName = Path.GetFileName(viewModel.FirstFileName);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show("無効なパスです。FirstFileName : " + viewModel.FirstFileName + "\n" + ex.Message);
                    }
                    // The title is assigned through the application dispatcher, so it is set on
                    // the UI thread even when the change comes from another thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        viewModel.WindowTitle = fileName;
                    });
                }
            };

            //-------------------------------------------------

            // 「編集」モードになった時に呼ばれるイベントを購読
            viewModel.CurrentModeChanged += ViewModel_ModeChanged;

            // The page-jump popup opens next to the current-page text box.
            popupPager.PlacementTarget = textbox_currentpage;


        }



        /// <summary>
        /// ページ読み込み
        /// </summary>
        /// <param name="pageNumber"></param>
        private async void OnPageSelectionChanged(int pageNumber)
        {
            // 切り替え時は今のページに残ってる Adorner を剥がす
            ClearAllAdorners(true);

            // 画像ファイル名を取得
            viewModel.ImagePath = Path.Combine(viewModel.tempPath, Path.GetFileNameWithoutExtension(viewModel.tempPdfFileName) + "_" + pageNumber.ToString() + ".png");

            // 20260923 ここから
            // viewModel.CurrentPageWidthを取得 72dpi換算した横幅がviewModel.CurrentPageWidthW,
            viewModel.CurrentSourceClearOption = viewModel.PageVM.PdfPages[pageNumber - 1].SourceClearOption;
            // pageNumber is 1-based, so page 1 reads slot 0; the clear options are copied outside
            // the try and are not guarded by it.
            viewModel.CurrentConverterClearOption = viewModel.PageVM.PdfPages[pageNumber - 1].ConverterClearOption;


            // A failure while copying sizes or scaling only shows a message, and the scroll reset
            // below still runs.
            try
            {
                // PageWidthは不明
                viewModel.CurrentPageWidthW = viewModel.PageVM.PdfPages[pageNumber - 1].PageWidthW;
                // Page sizes (PDF units) and rendered image sizes are both copied, because
                // UpdatePageScale works from the current values in the view model.
                viewModel.CurrentPageHeightH = viewModel.PageVM.PdfPages[pageNumber - 1].PageHeightH;
                viewModel.CurrentImageWidthW = viewModel.PageVM.PdfPages[pageNumber - 1].ImageWidth;
                viewModel.CurrentImageHeightH = viewModel.PageVM.PdfPages[pageNumber - 1].ImageHeight;


                // ここから選択中ページの　「拡大縮小率」を決める
                viewModel.SCALERATEByIntOnlyWhenDefault = UpdatePageScale();
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message);
            }



            // スクロールを先頭にリセット（必要に応じて）
            if (ReferenceEquals(scrollViewer, null) == false)
            {
                // The new page starts at its top rather than at the previous page's scroll
                // position.
                scrollViewer.ScrollToVerticalOffset(0);
            }
         
            //20260923 ここまで
        }

        /// <summary>
        /// Sets ocrInvoiceNumber from the page's text; the caller awaits it before reading the value.
        /// </summary>
        private async Task readInvoiceNumber(int pageNumber)
        {
            // The caller awaits this task, so the field is always set to one of its three states
            // before the caller reads it.
            try
            {
                // 1ページ だけの文字列を取得
                string text = await getTextFromPages(new List<int> { pageNumber }, true);  // 20260923                                                                           
                // The pattern is not anchored, so in "番号 T1234567890123" the match is
                // "T1234567890123", and a T followed by 14 digits yields only its first 13.
                var m = Regex.Match(text, @"T\d{13}");
                if (m.Success)
                {
                    ocrInvoiceNumber = m.Value;
                }
                else
                {
                    // null means "page read, no number found". This is different from the initial
                    // empty string, which means "not read yet", as after an exception.
                    ocrInvoiceNumber = null;
                }

            }
            catch (Exception ex)
            {
                // Any failure, in text extraction or elsewhere, resets the field to the "not read"
                // state.
                ocrInvoiceNumber = "";
            }
        }
















        /// <summary>
        /// The preview event runs for a press anywhere in the window before the clicked control
        /// sees it, so an open popup closes as soon as the user clicks outside it.
        /// </summary>
        void MainWindow_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (popupPager.IsOpen &&
                !IsClickInsidePopup(popupPager, e))
            {
                popupPager.IsOpen = false;
            }

            if (popup_scaleMode.IsOpen &&
                !IsClickInsidePopup(popup_scaleMode, e))
            {
                popup_scaleMode.IsOpen = false;
            }
        }

        /// <summary>
        /// The click point is mapped into the popup child's own coordinates and tested against its
        /// rendered size; with a 200x100 child, (210, 50) is outside. A popup with no child counts
        /// as outside, so the caller closes it.
        /// </summary>
        bool IsClickInsidePopup(Popup popup, MouseButtonEventArgs e)
        {
            if (popup?.Child == null)
                return false;

            UIElement child = popup.Child;

            Point p = e.GetPosition(child);

            return p.X >= 0 && p.X <= child.RenderSize.Width
                && p.Y >= 0 && p.Y <= child.RenderSize.Height;
        }



        // モード切替時の処理
        private void ViewModel_ModeChanged(CanvasMode mode)
        {
            // Returning to None also drops a floating stamp and any line previews, while Select
            // only gives hit testing back.
            switch (mode)
            {
                case CanvasMode.None:
                    // 選択モードに戻る際は必ずヒットテストを元に戻す
                    RestoreStampHitTest();

                    // スタンプ配置中のキャンセル処理
                    CancelFloatingStamps();

                    // プレビュー（赤点・プレビュー線）をクリア
                    RemovePreviewAndPoints();
                    break;

                case CanvasMode.DrawRectangle:
                case CanvasMode.DrawEllipse:
                case CanvasMode.DrawText:
                case CanvasMode.Stamp:
                case CanvasMode.Line:
                // In each drawing mode the overlay children stop taking clicks, so a click on an
                // existing stamp goes to the canvas and starts a drawing instead of selecting the
                // stamp.
                case CanvasMode.PolyLine:                                    
                    // 描画モード中はスタンプ選択を防止
                    DisableStampHitTest();
                    break;

                case CanvasMode.Select:
                default:
                    // 選択モードに戻る際は必ずヒットテストを元に戻す
                    RestoreStampHitTest();
                    break;

            }
        }

        private void DisableStampHitTest()
        {
            // A previous backup is restored (and cleared) first, so a second call in a row, e.g.
            // going from one drawing mode straight to 矩形, still records the original flags.
            // Calling Restore without a Disable in between does nothing.
            RestoreStampHitTest();

            // Only the children present now are recorded; a child added later is not in the backup
            // and keeps its own flag when Restore runs.
            foreach (UIElement el in canvasOverlay.Children)
            {
                hitTestBackup[el] = el.IsHitTestVisible;
                el.IsHitTestVisible = false;
            }
        }

        private void RestoreStampHitTest()
        {
            foreach (var pair in hitTestBackup)
            {
                pair.Key.IsHitTestVisible = pair.Value;
            }

            // The backup is emptied after restoring, so a later Restore call cannot apply stale
            // values a second time.
            hitTestBackup.Clear();
        }




        #region キーボードイベント

        /// <summary>
        /// Escape undoes the current interaction: it drops the floating stamp, returns to mode
        /// None, and removes stamp adorners, line thumbs and the link frame.
        /// </summary>
        private void MainWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)  // Key.Escape
            {
                CancelFloatingStamps(); // 選択したスタンプを取り消す
                viewModel.CurrentMode = CanvasMode.None;
                // 取り消し後スタンプAdorner枠解除
                ClearStampsAdorners(); // ShowHighelightを使っているので、クリアしないいけない
                ClearLineThumbs();     // 直線透過用のThumb
                RemoveLinkAdorner();    //リンク枠
            }
        }

        /// <summary>
        /// Removes the stamp that follows the cursor and its text elements from the overlay, and
        /// resets the related drag and link state.
        /// </summary>
        private void CancelFloatingStamps()
        {
            if (floatingStamp != null)
            {
                canvasOverlay.Children.Remove(floatingStamp);
                floatingStamp = null;
            }

            // 関連テキストも削除
            foreach (var txt in floatingStampTexts)
            {
                canvasOverlay.Children.Remove(txt);
            }

            floatingStampTexts.Clear();

            // リンク属性を消す
            foreach (UIElement item in canvasOverlay.Children)
            {
                // Every overlay child loses its LinkTarget attached value, not only the stamp that
                // was just cancelled.
                if (LinkProperties.GetLinkTarget(item) != null)
                {
                    LinkProperties.SetLinkTarget(item, null);
                }
            }

            // The saved drag start offsets would no longer match any element, so they are
            // discarded.
            initialOffsets.Clear();

            Mouse.OverrideCursor = null;  // カーソル状態を復元
        }

        #endregion

        #region ツリーイベント






        private void OnEditPdfNetRequested(TreeItem obj)
        {
            OpenPdfNet(obj.PdfNetPath);
        }

        /// <summary>
        /// The folder holding the file is watched first, and then the file loads through the same
        /// path as a tree selection.
        /// </summary>
        private async void OpenPdfNet(string pdfnetPath)
        {
            StartWatch(System.IO.Path.GetDirectoryName(pdfnetPath));

            OnTreePathSelected(pdfnetPath);
        }


        /// <summary>
        /// Turns off mainGrid until hideProgresswindow runs, so every call must be paired with
        /// hideProgresswindow, as in a finally block. Show is non-modal, so the caller keeps
        /// running while the window is up.
        /// </summary>
        Window showProgresswindow(string title = "処理中",string message="おまちください",Window ownerWindow=null)
        {
            this.mainGrid.IsEnabled = false;

            LoadingWindow progressWindow = new LoadingWindow();

            // 必要なら Owner を設定（推奨）
            if (ownerWindow != null)
            { 
                progressWindow.Owner = ownerWindow;
            }
           
            progressWindow.Title = title;
            progressWindow.textblock_msg.Text = message;

            // 非モーダル表示（メインウィンドウの下に留めたくなければ Show()）
            progressWindow.Show();
            return progressWindow;

        }

        /// <summary>
        /// Closes the window and turns mainGrid back on, undoing showProgresswindow.
        /// </summary>
        void hideProgresswindow(Window progressWindow)
        {
            progressWindow.Close();
            this.mainGrid.IsEnabled = true;
        }



        /// <summary>
        /// 左側のツウリーViewでディレクトリやファイルを選択した場合
        /// </summary>
        /// <param name="item"></param>
        private async void OnTreePathSelected(TreeItem item)
        {
            // Forwards the item's full path to the string overload.
            OnTreePathSelected(item.FullPath);
        }

        /// <summary>
        /// Empties the pages, the temporary PDF, the placement tables and the annotations, then
        /// resets the title, the WebView2 content and the temp folder, so the next load starts from
        /// nothing.
        /// </summary>
        public void NewDocument()
        {
            viewModel.PageVM.PdfPages.Clear();
            viewModel.PageVM.SelectedPage = null;
            viewModel.deleteTempPDFFile();

            // IsFirstDrop is set back to true, so the next drop is treated as the first one for an
            // empty document.
            viewModel.IsFirstDrop = true;
            viewModel.bEdited = false;

            viewModel.dataSet1.DataTableStampPlacement.Rows.Clear();
            viewModel.dataSet1.DataTableTextPlacement.Rows.Clear();
            viewModel.dataSet1.DataTableRectPlacement.Rows.Clear();
            viewModel.annotations = new AnnotationDefinition();

            viewModel.WindowTitle = "PDF.NET";
            viewModel.tempPDFMAXPageNumber = 0;

            // Webview2 初期化
            clearPDFinWebview2();


            // テンポラリフォルダ 削除
            DeleteTempFiles();


        }

        /// <summary>
        /// 一時テンポラリファイル 削除
        /// </summary>
        private void DeleteTempFiles()
        {
            // The folder is deleted with all its contents and then recreated, so tempDir always
            // exists when this returns.
            if (Directory.Exists(AppPaths.tempDir)) Directory.Delete(AppPaths.tempDir, true);

            // フォルダを再作成
            Directory.CreateDirectory(AppPaths.tempDir);
        }


        private async void OnTreePathSelected(string path)
        {
            // The progress window is owned by this window and is closed in the finally block below
            // even if loading throws.
            Window progressWindow = showProgresswindow("読み込み中", "読み込み中です。しばらくお待ちください...", this);

            try
            {
                // The current document is cleared before the new path is read, so pages from the
                // previous file never mix with the new ones.
                NewDocument();

                // mainViewModelの入力処理メソッド呼び出し
                await viewModel.HandlePathSelected(path);
            }
            finally
            {
                hideProgresswindow(progressWindow); // エラー時にもウインドウを閉じる
            }

            // フォーカスをツリービューに戻す
            Keyboard.Focus(usercontrol_treeview.TreeViewControl);

        }

        /// <summary>
        /// Reacts to two view-model properties: a new directory is handed to the directory handler,
        /// and a new scale mode refits the page.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(mainViewModel.SelectedDirectory))
            {
                HandleDirectorySelectionAsync(viewModel.SelectedDirectory);
            }
            else if (e.PropertyName == nameof(mainViewModel.CurrentScaleMode))
            {
                // 拡大縮小モードが変わったらページを合わせ直す（倍率指定は今の倍率のまま）
                UpdatePageScale();
            }

        }

        #endregion

       

        /// <summary>
        /// The OCR button is enabled only while Shift is down, and the AI OCR menu item is enabled
        /// on every key press.
        /// </summary>
        private void MainWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Shiftキー押下中はOCRボタンを有効化
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                buttonOCR.IsEnabled = true;

            }

            menuAIOCR.IsEnabled = true;


        }




        private void MainWindow_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            // Shiftキーを離したらOCRボタンを無効化
            if (e.Key == Key.LeftShift || e.Key == Key.RightShift)
            {
                buttonOCR.IsEnabled = false;
            }

            // Any key release turns the AI OCR menu item off again, so it stays usable only while
            // a key is held.
            menuAIOCR.IsEnabled = false;

        }


        /// <summary>
        /// The first check runs ten minutes after the start, not at once. Each tick checks the
        /// license and refreshes its text, and the timer stops for good after the first tick that
        /// finds a license.
        /// </summary>
        private void StartLicenseTimer()
        {
            _licenseTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(10)   // ← ★ここで10分を指定
            };

            _licenseTimer.Tick += (s, e) =>
            {
                // 10分ごとにライセンスチェック
                viewModel.CheckLicense();
                // テキスト更新
                RefreshLicenseText();

                // ライセンス確認できたら停止
                if (viewModel.IsLicensed)
                {
                    _licenseTimer.Stop();
                }
            };

            _licenseTimer.Start();
        }  //定期確認

        /// <summary>
        /// The DataContext is set to the view model in the constructor, so this test passes unless
        /// that assignment was changed.
        /// </summary>
        private void buttonNewDoc_Click(object sender, RoutedEventArgs e)
        {
            // mainViewModelがDataContextであり、viewModelが初期化済みかを確認
            if (this.DataContext is mainViewModel) // viewModelは_mainViewModelに統一推奨
            {
                newDocument();
            }
        }

        /// <summary>
        /// Does more than NewDocument: it also clears the tree's selection so the same favourite
        /// can be picked again, removes all adorners, and resets the form definitions and their
        /// GUID list.
        /// </summary>
        private void newDocument()
        {
            //選択していたFavariteアイテム選択を再選択できるようにクリア
            usercontrol_treeview.SelectClear();

            // 画面上にあるAdornerを削除
            ClearAllAdorners(true);

            // フォーム情報クリア
            viewModel.acroForms = new AcroFormDefinition();
            viewModel.acroFormGuids = new List<string>();

            NewDocument();


        }



        /// <summary>
        /// The adorners on each highlight child are removed before the children themselves are
        /// cleared.
        /// </summary>
        public void ClearHighLight(bool clearHits = true)
        {

            foreach (UIElement child in canvasHighlight.Children)
            {
                AdornerLayer layer = AdornerLayer.GetAdornerLayer(child);
                if (layer is null)
                {
                    continue;
                }
                Adorner[] adorners = layer.GetAdorners(child);
                if (adorners is null)
                {
                    continue;
                }

                foreach (Adorner adorner in adorners)
                {
                    layer.Remove(adorner);
                }
            }

            // 検索ヒット情報のクリア
            if (clearHits)
            {
                // With clearHits false, the per-page hits stay while the highlight visuals are
                // removed.
                HitsByPage.Clear();
            }

            canvasHighlight.Children.Clear();
        }



        /// <summary>
        /// Removes the adorners of every selected element and leaves nothing selected.
        /// </summary>
        public void ClearStampsAdorners()
        {
            // コピーしてから反復する（foreachの安全対策）
            foreach (var child in selectedElements.ToList())
            {
                // The loop runs over a copy because the overload removes each element from
                // selectedElements; changing the list while enumerating it directly would throw
                // InvalidOperationException.
                ClearStampsAdorners(child);
            }

            // 状態リセット
            SelectedElement = null;
            currentAdorner = null;
        }


        /// <summary>
        /// The element leaves the selection even when it has no adorner layer, because the early
        /// returns below come after that removal.
        /// </summary>
        public void ClearStampsAdorners(FrameworkElement child)
        {
            // 一時的に選択から除外（削除はしない）
            selectedElements.Remove(child);

            // 現在編集中の要素が消えるならリセット
            if (SelectedElement == child)
            {
                SelectedElement = null;
                currentAdorner = null;
            }

            AdornerLayer layer = AdornerLayer.GetAdornerLayer(child);
            if (layer is null)
            {
                return;
            }

            Adorner[] adorners = layer.GetAdorners(child);
            if (adorners is null)
            {
                return;
            }

            foreach (var adorner in adorners)
            {
                layer.Remove(adorner);
            }
        }

        /// <summary>
        /// Adorners and the selection are cleared before the overlay children are removed, so no
        /// selection entry is left pointing at a removed element.
        /// </summary>
        public void ClearStamps()
        {
            ClearStampsAdorners();
            canvasOverlay.Children.Clear();
        }



        /// <summary>
        /// すべて Adorner を解除　
        /// </summary>
        public void ClearAllAdorners(bool clearHits = true)
        {
            // Clears both layers: stamps with their adorners, then highlights, passing clearHits
            // on.
            ClearStamps();
            ClearHighLight(clearHits);
        }





        /// <summary>
        /// The context-menu point is reset on every press on the overlay canvas.
        /// </summary>
        private void canvasOverlay_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // 2026-01-30 メニュー用
            _contextClickPoint = null;

            // クリックした要素が Canvas 自体だった場合
            if (ReferenceEquals(e.Source, canvasOverlay))
            {
                // 余分なAdornerを削除
                ClearStampsAdorners();
                ClearLineThumbs();
                RemoveLinkAdorner();

                // ★ 内部 proxy（Border）にフォーカスを移動
                canvasFocusProxy.Focus();
                // Keyboard focus moves to the proxy element so that key handling still works after
                // the selection is cleared.
                Keyboard.Focus(canvasFocusProxy);
            }
        }

        // スタンプの背景矩形やテキスト共通処理
        private void HandleElementSelect(FrameworkElement fe)
        {
            // --- Ctrl：複数選択 ---
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // With Ctrl held, the element is added to the selection and becomes the current
                // element without the others being deselected.
                if (!selectedElements.Contains(fe))
                {
                    AddToSelection(fe);
                }
                SelectedElement = fe;

                if (fe is not null)
                {
                    AddToSelection(fe);
                }

                return;
            }

            // --- 通常クリック：単一選択 ---
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(fe), fe);

            if (fe is not null)
            {
                // Without Ctrl, SelectSingle replaces the selection with this element after focus
                // has moved to it.
                SelectSingle(fe);
            }

            fe.Focus();



        }
    }
}
