/*
 * A WPF view model that holds the ordered list of PDF page records, the current selection and the
 * page number shown, and raises property-change notifications so bound views follow every edit.
 * Pages are loaded through an external worker process. One init call gets the page count from a
 * temporary JSON file, and then one call per page fills a pre-sized collection that the caller can
 * hand to SetPages. Rotate, delete and move operations edit PdfPages in place and set bEdited.
 * Selecting by index re-points SelectedPage and reports a 1-based page number through
 * PageSelectionChanged. The class also declares pdfium native entry points and their render flag
 * bits.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Diagnostics;

using Newtonsoft.Json;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices;

using System.Runtime.CompilerServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Runtime.Intrinsics.Arm;
using PdfiumViewer;
using ClosedXML;

namespace PDFNET
{
    public class PageViewModel : INotifyPropertyChanged
    {
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        // 値保持用フィールド
        private string _currentPath;
        //  CurrentPath プロパティ
        public string CurrentPath
        {
            get => _currentPath;
            set
            {
                // The equality guard keeps bindings from refreshing when the same path is assigned
                // again.
                if (_currentPath != value)
                {
                    _currentPath = value;
                    OnPropertyChanged(nameof(CurrentPath));
                }
            }
        }
        /// <summary>
        /// Raised only from the SelectedPageIndex setter, and only when the index actually changes
        /// to a non-null value.
        /// </summary>
        public event Action<int> PageSelectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Every caller in this class passes nameof explicitly, so CallerMemberName only matters
        /// for calls that omit the argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // 値保持用フィールド
        private int? _currentPage;
        // プロパティ CurrentPage
        public int? CurrentPage
        {
            get => _currentPage;
            set
            {
                // CurrentPage is null when no page index is selected, because it is derived as
                // SelectedPageIndex + 1 and null + 1 stays null.
                if (_currentPage != value)
                {
                    _currentPage = value;
                    OnPropertyChanged(nameof(CurrentPage));
                }
            }
        }
        // 値保持用フィールド
        private int? _selectedPageIndex;
        // プロパティ SelectedPageIndex
        public int? SelectedPageIndex
        {
            get => _selectedPageIndex;
            set
            {
                // 番号で選ばれた時も（同じ番号でも）SelectedPage をそのページにする（表示・拡大率・注釈は SelectedPage を読む）
                if (value >= 0 && value < PdfPages.Count) SelectedPage = PdfPages[value.Value];
                // A null or out-of-range index leaves SelectedPage as it was, because lifted
                // comparisons with null are false. With 3 pages, a value of 5 skips the lookup but
                // is still stored below.
                if (_selectedPageIndex != value)
                {
                    _selectedPageIndex = value;
                    OnPropertyChanged(nameof(SelectedPageIndex));                // 値変更時に通知
                    // This gives a 1-based page number: index 2 becomes page 3, and a null index
                    // becomes a null page.
                    CurrentPage = SelectedPageIndex + 1;
                    // Handlers get the 1-based page number, so selecting index 0 reports page 1;
                    // clearing the selection reports nothing.
                    if (CurrentPage.HasValue)
                        PageSelectionChanged?.Invoke(CurrentPage.Value);
                }
            }
        }

        /// <summary>
        /// ProgressValue is a plain auto-property with no change notification, so bound views are
        /// not told when it is assigned.
        /// </summary>
        public int ProgressValue { get; set; }

        private bool _isLoading;
        public bool IsLoading
        { 
            get =>_isLoading;
            set
            {
                if(_isLoading != value)
                {
                    _isLoading = value;
                    OnPropertyChanged(nameof(IsLoading));
                }
            }
        }

        /// <summary>
        /// bEdited is set by rotate, delete and successful moves; nothing in this class sets it
        /// back to false.
        /// </summary>
        public bool bEdited = false;

        private PageRawInfo _selectedPage;
        public PageRawInfo SelectedPage
        {
            get => _selectedPage;
            set
            {
                if (_selectedPage == value)
                    return;
                _selectedPage = value;
                OnPropertyChanged(nameof(SelectedPage));
            }
        }
        /// <summary>
        /// The collection instance is fixed for the object's lifetime. SetPages refills it in
        /// place, so views bound to it keep their binding.
        /// </summary>
        public ObservableCollection<PageRawInfo> PdfPages { get; } = new ObservableCollection<PageRawInfo>();
        public ObservableCollection<TreeItem> FolderTreeItems { get; set; }
            = new ObservableCollection<TreeItem>();
        private ObservableCollection<PageRawInfo> _selectedPages
            = new ObservableCollection<PageRawInfo>();
        public ObservableCollection<PageRawInfo> SelectedPages
        {
            get => _selectedPages;
            set
            {
                // Replacing the whole collection raises SelectedPages here; adding or removing
                // items only raises the collection's own change events.
                _selectedPages = value;
                OnPropertyChanged(nameof(SelectedPages));
            }
        }

        private int _pageNumber;
        public int PageNumber
        {
            get => _pageNumber;
            set
            {
                _pageNumber = value;
                OnPropertyChanged(nameof(PageNumber));
            }
        }

        private ImageSource _pageImage;
        public ImageSource PageImage
        {
            get => _pageImage;
            set
            {
                _pageImage = value;
                OnPropertyChanged(nameof(PageImage));
            }
        }

        /// <summary>
        /// PdfPages is rebuilt from the given sequence and renumbered without choosing a selection,
        /// and the new page count is returned.
        /// </summary>
        public int SetPages(IEnumerable<PageRawInfo> pages)
        {
            PdfPages.Clear();
            foreach (var page in pages)
                PdfPages.Add(page);
            return UpdatePageNumbers(false);
        }

        /// <summary>
        /// Each selected page turns by angle modulo 360, so 270 + 90 gives 0. bEdited is set only
        /// when at least one page is selected.
        /// </summary>
        public void RotateSelectedPage(int angle = 90)
        {
            foreach (var page in SelectedPages)
            {
                bEdited = true;
                page.Rotation = (page.Rotation + angle) % 360;
            }
        }

        public void DeleteSelectedPage()
        {
            if(SelectedPages != null &&  SelectedPages.Count > 0)
            {
                // The loop runs over a snapshot, so changes to SelectedPages that happen while
                // pages leave PdfPages cannot break the enumeration.
                foreach (var page in SelectedPages.ToList())
                    PdfPages.Remove(page);
            }
            // bEdited is set and the selection is cleared even when nothing was selected.
            bEdited = true;
            SelectedPages.Clear();
            SelectedPage = null;
        }

        /// <summary>
        /// Index 0 is ignored because it is already first, and index 3 moves to 2. Move leaves each
        /// page's PageNumber as it was until UpdatePageNumbers rewrites them.
        /// </summary>
        public void MovePageUp(int TargetPageIndex)
        {
            if(TargetPageIndex > 0)
            {
                PdfPages.Move(TargetPageIndex, TargetPageIndex - 1);
                bEdited = true;
            }
        }

        /// <summary>
        /// The last index is ignored: with 5 pages, index 4 stays where it is.
        /// </summary>
        public void MovePageDown(int TargetPageIndex)
        {
            if (TargetPageIndex < PdfPages.Count - 1)
            {
                PdfPages.Move(TargetPageIndex, TargetPageIndex + 1);
                bEdited = true;
            }
        }

        /// <summary>
        /// Pages are numbered 1-based by position, and null entries are skipped but still count.
        /// When isPageSelect is true, the first page becomes selected only if nothing is selected
        /// yet. Returns PdfPages.Count.
        /// </summary>
        public int UpdatePageNumbers(bool isPageSelect=true)
        {
            for (int i = 0; i < PdfPages.Count; i++)
            {
                if (PdfPages[i] != null)
                {
                    PdfPages[i].PageNumber = i + 1;
                }
            }
            if(isPageSelect)
            {
                if(this.SelectedPage == null)
                {
                    if(PdfPages.Count > 0)
                    {
                        SelectedPage = PdfPages[0];
                    }
                }
            }
            return PdfPages.Count;
        }

        // PDFNET Worker を実行する
        public event Action<string> RequestTitleChange;

        /// <summary>
        /// The password is passed by ref to the init call, so a password typed at its prompt is
        /// reused for every page request.
        /// </summary>
        public ObservableCollection<PageRawInfo> RunLoadPdfPagesRaw(string inputPdf, string password="")
        {
            // 戻り値：失敗時は空の ObservableCollection
            var result = new ObservableCollection<PageRawInfo>();

            try
            {
                // 1) まず枚数だけを取得
                int pageCount = RunWorkerInit(inputPdf, ref password);
                // A count of 0 means the init call failed or the password prompt was left empty;
                // the empty collection is returned.
                if (pageCount <= 0)
                    return result;

                // 2) 枚数分だけ空データを作っておく（UI 側でリストサイズを確保）
                result = new ObservableCollection<PageRawInfo>(
                    Enumerable.Range(1, pageCount)
                              .Select(i => new PageRawInfo
                              {
                                  PageNumber = i,
                                  OriginalPageNumber = i
                              })
                );

                // 3) ページを 1 枚ずつ取得
                for (int i = 1; i <= pageCount; i++)
                {
                    var page = RunWorkerPage(inputPdf, password, i);
                    // Page numbers are 1-based and slots are 0-based, so page 1 replaces
                    // result[0]. If an exception escapes, the unfilled slots keep their
                    // placeholder records.
                    result[i - 1] = page;
                }

                return result;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"RunLoadPdfPagesRaw 中に例外が発生しました:\n{ex}");
                return result;
            }
        }

        // 引数:
        //   inputPdf: PDF ファイルパス
        //   password: PDF のパスワード（不要なら空文字）
        // 戻り値:
        //   成功時: 総ページ数
        //   失敗時: 0
        //   password に入力されたパスワードを返す
        public int RunWorkerInit(string inputPdf, ref string password)
        {
            try
            {
                // A fresh GUID file name keeps repeated or concurrent calls from reading each
                // other's output.
                string jsonPath = Path.Combine(AppPaths.tempDir, $"{Guid.NewGuid()}.json");
                // The PDF path and password are joined with '?' into one argument, and the path
                // for the result JSON comes last.
                var psi = new ProcessStartInfo
                {
                    FileName = Config.workerPath,
                    ArgumentList = { "pdf2png-init", $"{inputPdf}?{password}", jsonPath },
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (var proc = Process.Start(psi))
                {
                    // Standard error is read to its end (standard output drained beside it) while
                    // the worker runs, so it cannot stall on a full pipe before it exits.
                    _ = proc!.StandardOutput.ReadToEndAsync();
                    string err = proc.StandardError.ReadToEnd();
                    proc.WaitForExit();

                    // Exit code 0 means the worker wrote the JSON file, 3 is treated as a password
                    // request, and any other code is a failure.
                    if (proc.ExitCode == 0)
                    {
                        // JSON を読み込んで総ページ数を取得
                        string jsonText = File.ReadAllText(jsonPath);
                        var result = JsonConvert.DeserializeObject<InitResult>(jsonText);
                        // Newtonsoft fills InitResult.PageCount from the matching JSON property;
                        // the name match is case-insensitive by default.
                        return result.PageCount;
                    }
                    else if (proc.ExitCode == 3)
                    {
                        // パスワード要求
                        string inputPassword = Microsoft.VisualBasic.Interaction.InputBox(
                            "PDF のパスワードを入力してください",
                            "パスワード保護された PDF",
                            "");
                        if (!string.IsNullOrEmpty(inputPassword))
                        {
                            // Retries with the password the user typed, which goes back to the
                            // caller for the pages. Prompting repeats until the worker succeeds,
                            // the user enters nothing, or some other exit code comes back.
                            password = inputPassword;
                            return RunWorkerInit(inputPdf, ref password);
                        }
                        // InputBox returns an empty string when cancelled, so a cancel and an
                        // empty entry both end with 0 pages.
                        return 0;
                    }
                    else
                    {
                        // Standard error is only used to build the message shown to the user.
                        MessageBox.Show("PDFNETWorker failed:\n" + err);
                        return 0;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"RunWorkerInit 呼び出し中に例外が発生しました:\n{ex}");
                // An exception here yields 0, the same as a failed worker run, so the caller
                // returns an empty list.
                return 0;
            }
        }

        // pageIndex             ページ番号（1-based）
        public PageRawInfo RunWorkerPage(string inputPdf, string password, int pageIndex)
        {
            try
            {
                string jsonPath = Path.Combine(AppPaths.tempDir, $"{Guid.NewGuid()}.json");
                var psi = new ProcessStartInfo
                {
                    FileName = Config.workerPath,
                    ArgumentList = { "pdf2png-page", $"{inputPdf}?{password}", pageIndex.ToString(), jsonPath },
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using (var proc = Process.Start(psi))
                {
                    // Standard error is read to its end (standard output drained beside it) while
                    // the worker runs, so it cannot stall on a full pipe before it exits.
                    _ = proc!.StandardOutput.ReadToEndAsync();
                    string err = proc.StandardError.ReadToEnd();
                    proc.WaitForExit();

                    // Success also needs the JSON file to exist, so exit code 0 without output
                    // falls to the failure branch below.
                    if (proc.ExitCode == 0 && File.Exists(jsonPath))
                    {
                        // JSON を読み込み
                        var json = File.ReadAllText(jsonPath);
                        return JsonConvert.DeserializeObject<PageRawInfo>(json);
                    }
                    else if (proc.ExitCode == 3)
                    {
                        // パスワード要求時は InputBox を再度出してそのまま再起動
                        var pw = Microsoft.VisualBasic.Interaction.InputBox(
                            "PDF のパスワードを入力してください",
                            "パスワード保護された PDF", "");
                        if (!string.IsNullOrEmpty(pw))
                            return RunWorkerPage(inputPdf, pw, pageIndex);
                        else
                            return new PageRawInfo { Error = "PasswordProtected" };
                    }
                    else
                    {
                        MessageBox.Show("PDFNETWorker failed:\n" + err);
                        // The worker's standard error text becomes the record's Error value as
                        // well as the message shown.
                        return new PageRawInfo { Error = err };
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Worker 呼び出し中に例外が発生しました:\n{ex}");
                return new PageRawInfo { Error = ex.Message };
            }
        }

        private string tempPdfPath = Path.Combine(AppPaths.tempDir, "edit_temp.pdf");

        public double PageScale { get; set; } = 1.0;

        /// <summary>
        /// Only IncrementGeneration can change this counter, one step per call, starting from 0.
        /// </summary>
        public int Generation { get; private set; } = 0;

        public void IncrementGeneration() => Generation++;

        // Worker を呼び出して白紙ページを生成
        public WorkerResult MakeBlankPageFromWorker(string papersize, double WidthPt, double HeightPt)
        {
            // Unlike the page calls, this worker mode returns its JSON on standard output instead
            // of in a file, and a null paper size is sent as an empty argument.
            using var proc = Process.Start(new ProcessStartInfo
            {
                FileName = Config.workerPath,
                ArgumentList = { "makeblankpage", papersize ?? "" },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });

            string output = proc!.StandardOutput.ReadToEnd();
            string error = proc.StandardError.ReadToEnd();
            proc.WaitForExit();

            // A nonzero exit throws instead of showing a message, so callers must handle the
            // exception themselves.
            if (proc.ExitCode != 0)
                throw new Exception("Worker failed: " + error);
            return JsonConvert.DeserializeObject<WorkerResult>(output);
        }



        /// <summary>
        /// P/Invoke bindings to pdfium.dll. Documents, pages and bitmaps come back as IntPtr
        /// handles, which are released with FPDF_CloseDocument, FPDF_ClosePage and
        /// FPDFBitmap_Destroy respectively.
        /// </summary>
        internal static class Pdfium
        {
            const string DLL = "pdfium.dll";

            [DllImport(DLL)]
            public static extern IntPtr FPDF_LoadDocument(string file_path, string password);

            [DllImport(DLL)]
            public static extern int FPDF_GetPageCount(IntPtr document);

            [DllImport(DLL)]
            public static extern IntPtr FPDF_LoadPage(IntPtr document, int page_index);

            [DllImport(DLL)]
            public static extern double FPDF_GetPageWidth(IntPtr page);

            [DllImport(DLL)]
            public static extern double FPDF_GetPageHeight(IntPtr page);

            [DllImport(DLL)]
            public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);

            [DllImport(DLL)]
            public static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);

            [DllImport(DLL)]
            public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int start_x, int start_y, int size_x, int size_y, int rotate, int flags);

            [DllImport(DLL)]
            public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);

            [DllImport(DLL)]
            public static extern int FPDFBitmap_GetStride(IntPtr bitmap);

            [DllImport(DLL)]
            public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

            [DllImport(DLL)]
            public static extern void FPDF_ClosePage(IntPtr page);

            [DllImport(DLL)]
            public static extern void FPDF_CloseDocument(IntPtr document);
        }

        [Flags]
        public enum RenderFlags
        {
            FPDF_ANNOT = 0x01,
            FPDF_LCD_TEXT = 0x02,
            FPDF_NO_NATIVETEXT = 0x04,
            FPDF_GRAYSCALE = 0x08,
            FPDF_DEBUG_INFO = 0x80,
            FPDF_NO_CATCH = 0x100,
            FPDF_RENDER_LIMITEDIMAGECACHE = 0x200,
            FPDF_RENDER_FORCEHALFTONE = 0x400,
            FPDF_PRINTING = 0x800,
            FPDF_RENDER_NO_SMOOTHTEXT = 0x1000,
            FPDF_RENDER_NO_SMOOTHIMAGE = 0x2000,
            FPDF_RENDER_NO_SMOOTHPATH = 0x4000
        }

        /// <summary>
        /// The shape of the JSON file written by the worker's init mode; only the page count is
        /// read from it.
        /// </summary>
        public class InitResult
        {
            public int PageCount { get; set; }
        }
    }
}
