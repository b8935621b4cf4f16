/*
 * Holds the state behind a PDF editing window: drawing-style settings that are written through to
 * the selected rectangle row, placement tables and an undo log in a typed DataSet, annotation and
 * AcroForm lists, and favorite-folder and encryption settings kept in the user's Documents folder.
 * Dropped files are merged one at a time into a working PDF at tempPdfPath_d by an external worker
 * process. Each PageRawInfo records a page's position in that file as OriginalPageNumber. Saving
 * sends the current page order to the worker's "paging" command, then writes the DataSet to XML
 * for its "stamp" command. Reordering or deleting pages must be followed by
 * DataTableStampPlacementRefresh so placement rows keep pointing at the right page.
 */
using Newtonsoft.Json;

using PdfiumViewer;

using System;

using System.Collections.Generic;

using System.Collections.ObjectModel;

using System.Data;

using System.Diagnostics;

using System.Globalization;

using System.IO;

using System.IO.Compression;

using System.Linq;

using System.Net.Http;

using System.Runtime.InteropServices;

using System.Security.Cryptography;

using System.Text;

using System.Text.RegularExpressions;

using System.Threading.Tasks;

using System.Windows;

using System.Windows.Input;

using System.Windows.Media;

using System.Windows.Shell;

using System.Windows.Threading;

namespace PDFNET;

public class mainViewModel : ViewModelBase
{
    /// <summary>
    /// Win32 GDI DeleteObject, which frees a GDI handle such as an HBITMAP and returns false when
    /// the handle is not valid or is still selected into a device context.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint hObject);

    /// <summary>
    /// The rectangle placement row being edited. While it is set, the SizeVM, ColorVM, ThicknessVM
    /// and UrlVM setters also write into its columns. While it is null they only update the view
    /// model and raise change notifications.
    /// </summary>
    public DataSet1.DataTableRectPlacementRow? SelectedRectRow { get; set; }

    private double _sizeVM;

    /// <summary>
    /// The setter raises PropertyChanged and writes to the row even when the value has not changed.
    /// ColorVM skips equal values.
    /// </summary>
    public double SizeVM
    {
        get => _sizeVM;
        set
        {
            _sizeVM = value;
            OnPropertyChanged(nameof(SizeVM));

            if (SelectedRectRow != null)
                SelectedRectRow.Size = value;
        }
    }

    private int _colorVM;

    /// <summary>
    /// Stored in the row's ColorARGB column as an int. The view model and the row are updated only
    /// when the value actually differs, so setting the same colour raises no notification.
    /// </summary>
    public int ColorVM
    {
        get => _colorVM;
        set
        {
            if (_colorVM != value)
            {
                _colorVM = value;
                OnPropertyChanged(nameof(ColorVM));

                if (SelectedRectRow != null)
                    SelectedRectRow.ColorARGB = value;
            }
        }
    }


    private short _thicknessVM;

    /// <summary>
    /// The value goes into the row's Style column, because the rectangle row has no separate
    /// thickness column in the code shown here.
    /// </summary>
    public short ThicknessVM
    {
        get => _thicknessVM;
        set
        {
            _thicknessVM = value;
            OnPropertyChanged(nameof(ThicknessVM));

            if (SelectedRectRow != null)
                SelectedRectRow.Style = value;
        }
    }
    public string _urlVM;

    /// <summary>
    /// Written unchanged into the row's URL column; a null value reaches the row as null.
    /// </summary>
    public string UrlVM
    {
        get => _urlVM;
        set
        {
            _urlVM = value;
            OnPropertyChanged(nameof(UrlVM));

            if (SelectedRectRow is not null)
                SelectedRectRow.URL = value;
        }
    }

    private Color _rectColor = Colors.White;
    public Color RectColor
    {
        get => _rectColor;
        set
        {
            _rectColor = value;
            OnPropertyChanged(nameof(RectColor));
        }
    }

    private double _rectOpacity = 1.0;
    public double RectOpacity
    {
        get => _rectOpacity;
        set
        {
            _rectOpacity = value;
            OnPropertyChanged(nameof(RectOpacity));
        }
    }

    private bool _isRepeatDraw = false;
    public bool isRepeatDraw
    {
        get => _isRepeatDraw;
        set { _isRepeatDraw = value; OnPropertyChanged(nameof(isRepeatDraw)); }
    }
    private int _rectLine = 1; // 1 = OneTime, 2 = Repeat
    public int RectLine
    {
        get => _rectLine;
        set
        {
            _rectLine = value;
            OnPropertyChanged(nameof(RectLine));
        }
    }

    private Color _lineColor = Colors.Black;
    public Color LineColor
    {
        get => _lineColor;
        set { _lineColor = value; OnPropertyChanged(nameof(LineColor)); }
    }

    private int _lineThickness = 1;
    public int LineThickness
    {
        get => _lineThickness;
        set { _lineThickness = value; OnPropertyChanged(nameof(LineThickness)); }
    }

    private double _lineOpacity = 1.0;
    public double LineOpacity
    {
        get => _lineOpacity;
        set { _lineOpacity = value; OnPropertyChanged(nameof(LineOpacity)); }
    }
    /// <summary>
    /// Starts empty, and ParseArrowUrl turns an empty string into (None, None). A line with no URL
    /// therefore has no arrow caps.
    /// </summary>
    private string _lineURL = "";
    public string LineURL
    {
        get => _lineURL;
        set { _lineURL = value; OnPropertyChanged(nameof(LineURL)); }
    }

    private Color _ellipseColor = Colors.Red;
    public Color EllipseColor
    {
        get => _ellipseColor;
        set { _ellipseColor = value; OnPropertyChanged(nameof(EllipseColor)); }
    }
    /// <summary>
    /// Starts at 0 because the field has no initializer. RectOpacity and LineOpacity start at 1.0.
    /// </summary>
    private double _ellipseOpacity;
    public double EllipseOpacity
    {
        get => _ellipseOpacity;
        set { _ellipseOpacity = value; OnPropertyChanged(nameof(EllipseOpacity)); }
    }

    private bool _showButtonTextPager = true;
    public bool ShowButtonTextPager
    {
        get => _showButtonTextPager;
        set
        {
            _showButtonTextPager = value;
            OnPropertyChanged(nameof(ShowButtonTextPager));
        }
    }
    private bool _showButtonTextMenu = true;
    public bool ShowButtonTextMenu
    {
        get => _showButtonTextMenu;
        set
        {
            _showButtonTextMenu = value;
            OnPropertyChanged(nameof(ShowButtonTextMenu));
        }
    }

    // 選択中ページの情報 (OnPageSelectionChanged が PageVM.PdfPages の項目から設定する)
    public string tempPath => AppPaths.tempDir;
    /// <summary>
    /// Points at tempPdfPath_d, the merged working PDF that the loaders and the save path read, not
    /// at tempPdfPath.
    /// </summary>
    public string tempPdfFileName => tempPdfPath_d;

    private string _imagePath = "";
    public string ImagePath { get => _imagePath; set => SetProperty(ref _imagePath, value); }
    private bool _currentSourceClearOption;
    public bool CurrentSourceClearOption { get => _currentSourceClearOption; set => SetProperty(ref _currentSourceClearOption, value); }
    private bool _currentConverterClearOption;
    public bool CurrentConverterClearOption { get => _currentConverterClearOption; set => SetProperty(ref _currentConverterClearOption, value); }
    private double _currentPageWidthW;
    public double CurrentPageWidthW { get => _currentPageWidthW; set => SetProperty(ref _currentPageWidthW, value); }
    private double _currentPageHeightH;
    public double CurrentPageHeightH { get => _currentPageHeightH; set => SetProperty(ref _currentPageHeightH, value); }
    private int _currentImageWidthW;
    public int CurrentImageWidthW { get => _currentImageWidthW; set => SetProperty(ref _currentImageWidthW, value); }
    private int _currentImageHeightH;
    public int CurrentImageHeightH { get => _currentImageHeightH; set => SetProperty(ref _currentImageHeightH, value); }
    private double _scaleRateByIntOnlyWhenDefault;
    public double SCALERATEByIntOnlyWhenDefault { get => _scaleRateByIntOnlyWhenDefault; set => SetProperty(ref _scaleRateByIntOnlyWhenDefault, value); }

    /// <summary>
    /// Filled by LoadHistoryFiles each time IsHistoryOpen becomes true, and holds file names only,
    /// without folders.
    /// </summary>
    public ObservableCollection<string> HistoryFiles { get; } = new();

    /// <summary>
    /// Starts true, so the program acts as the free edition until a license check sets bFreeLicense
    /// to false.
    /// </summary>
    private bool _bLicenseFree = true;

    /// <summary>
    /// The setter also raises IsLicensed, because IsLicensed is computed from this flag and
    /// bindings to it would not refresh otherwise.
    /// </summary>
    public bool bFreeLicense
    {
        get { return _bLicenseFree; }
        set
        {
            _bLicenseFree = value;
            OnPropertyChanged(nameof(bFreeLicense));
            OnPropertyChanged(nameof(IsLicensed));
        }
    }

    public bool IsLicensed => !bFreeLicense;

    
    private bool _removeTextLayer;
    public bool RemoveTextLayer
    {
        get { return _removeTextLayer; }
        set
        {
            if (_removeTextLayer != value)
            {
                _removeTextLayer = value;
                OnPropertyChanged(nameof(RemoveTextLayer));
            }
        }
    }
#pragma warning disable CS0108
    /// <summary>
    /// CS0108 is suppressed here because a member in this block hides one with the same name
    /// inherited from ViewModelBase.
    /// </summary>
    private double _zoom = 1.0;

    public double Zoom
    {
        get { return _zoom; }
        set
        {
            if (_zoom != value)
            {
                _zoom = value;
                OnPropertyChanged(nameof(Zoom));
            }
        }
    }
#pragma warning restore CS0108
    /// <summary>
    /// Owns the page list (PdfPages), the generation counter that OnFilesDropped bumps, and the
    /// worker calls used to render pages and make blank pages.
    /// </summary>
    public PageViewModel PageVM { get; } = new PageViewModel();
    public WordsControlViewModel WordVM { get; set; } = new WordsControlViewModel();
    public TreeViewViewModel TreeVM { get; } = new TreeViewViewModel();
    public double PageScale { get; set; } = 1.0;
    /// <summary>
    /// Holds the stamp, text and rectangle placement tables, the AcroField master, the stamp
    /// library and the undo/redo log tables. The whole set is written to XML for the stamp worker
    /// and for .pdfnet archives.
    /// </summary>
    public DataSet1 dataSet1 = new DataSet1();
    /// <summary>
    /// A per-machine XML file in Documents. LoadStampsFromXML reads the stamp library table from
    /// it.
    /// </summary>
    private string configfile = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), $"pdfnetstamp_{Environment.MachineName}.xml");

    private bool _isHistoryOpen;
    public bool IsHistoryOpen
    {
        get => _isHistoryOpen;
        set
        {
            // The history list is reloaded only when SetProperty reports a change and the new
            // value is true, so closing the panel does not rescan the folder.
            if (SetProperty(ref _isHistoryOpen, value) && value)
                LoadHistoryFiles();
        }
    }

    private CanvasMode _currentMode;
    public event Action<CanvasMode>? CurrentModeChanged;

    /// <summary>
    /// Only a real change does anything. Subscribers to CurrentModeChanged are called before
    /// PropertyChanged is raised.
    /// </summary>
    public CanvasMode CurrentMode
    {
        get => _currentMode;
        set
        {
            if (_currentMode != value)
            {
                _currentMode = value;
                CurrentModeChanged?.Invoke(_currentMode);
                OnPropertyChanged(nameof(CurrentMode));
            }
        }
    }
    private bool _isFirstDrop = true;
    /// <summary>
    /// deleteTempPDFFile deletes this path together with tempPdfPath_d. OnFilesDropped calls it on
    /// a first drop, and MakeBlankPage calls it when it starts a new blank document.
    /// </summary>
    public string tempPdfPath = System.IO.Path.Combine(AppPaths.tempDir, "edit_temp.pdf");
    /// <summary>
    /// The merged working PDF. OnFilesDropped counts its pages to offset new pages, refreshimage
    /// renders from it, and savePagesToPDF uses it as the paging source.
    /// </summary>
    public string tempPdfPath_d = System.IO.Path.Combine(AppPaths.tempDir, "edit_temp_d.pdf");
    /// <summary>
    /// Set by GetPageCountPdfium, including to whatever the user types at its prompt.
    /// OnFilesDropped then passes it to RunMergeIntoTempPdf, so a password entered while counting
    /// pages is reused for the merge.
    /// </summary>
    private string currentPDFPassword = "";
    private bool _isSecurityWatermark = false;
    public bool isSecurityWatermark
    {
        get => _isSecurityWatermark;
        set
        {
            if (_isSecurityWatermark != value)
            {
                _isSecurityWatermark = value;
                OnPropertyChanged(nameof(isSecurityWatermark));
            }
        }
    }

    private ScaleMode _currentScaleMode = ScaleMode.LongSide;
    public ScaleMode CurrentScaleMode
    {
        get => _currentScaleMode;
        set
        {
            _currentScaleMode = value;
            OnPropertyChanged(nameof(CurrentScaleMode));
        }
    }

    /// <summary>
    /// Starts at -1 so that the first Add2logRow call writes log index 0.
    /// </summary>
    private int _undoindex = -1;
    public int undoIndex
    {
        get => _undoindex;
        set
        {
            if (_undoindex != value)
            {
                _undoindex = value;
                OnPropertyChanged(nameof(undoIndex));
            }
        }
    }

    /// <summary>
    /// IsFirstDrop is forced to true so the chosen file replaces the current document instead of
    /// being appended. The page maximum taken from SetPages is raised to the page count if that is
    /// larger. Rendering and renumbering run on the thread pool without being awaited, so this
    /// method returns before the page images exist.
    /// </summary>
    public async Task HandlePathSelected(string path)
    {
        PageVM.CurrentPath = path;
        IsFirstDrop = true;
        var droppedPages = await OnFilesDropped(new[] { path });
        tempPDFMAXPageNumber = PageVM.SetPages(droppedPages);
        if (tempPDFMAXPageNumber < PageVM.PdfPages.Count)
        {
            tempPDFMAXPageNumber = PageVM.PdfPages.Count;
        }
        _ = Task.Run(() =>
        {
            refreshimage(PageVM.PdfPages);
            tempPDFMAXPageNumber = PageVM.UpdatePageNumbers(true);
        });
    }

    /// <summary>
    /// Filled by LoadEncryptSetting, which always leaves at least five entries so callers can index
    /// slots 0 through 4.
    /// </summary>
    public List<PdfEncryptionSettings> settingsList = new();
    public string EncryptSettingPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), $"PDFNET_Encrypt_settings_{System.Environment.MachineName}.json");
    private string old_EncryptSettingPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), $"PDFNET_Encrypt_settings.json");

    /// <summary>
    /// A settings file under the old name is first renamed to the per-machine name. The file is
    /// decrypted with DPAPI in CurrentUser scope, so only the same Windows user on the same machine
    /// can read it. A missing, undecryptable or malformed file ends with an empty list, from either
    /// the ?? fallback or the catch. The list is then padded with default entries up to five.
    /// </summary>
    public void LoadEncryptSetting()
    {
        string json = "";
        try
        {
            if (!File.Exists(EncryptSettingPath))
            {
                if (File.Exists(old_EncryptSettingPath))
                    File.Move(old_EncryptSettingPath, EncryptSettingPath);
            }
            if (File.Exists(EncryptSettingPath))
            {
                var encrypted = File.ReadAllBytes(EncryptSettingPath);
                var decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
                json = Encoding.UTF8.GetString(decrypted);
            }
            settingsList = JsonConvert.DeserializeObject<List<PdfEncryptionSettings>>(json) ?? new();
        }
        catch (Exception)
        {
            settingsList = new();
        }
        while (settingsList.Count < 5)
            settingsList.Add(new PdfEncryptionSettings());
    }

    /// <summary>
    /// Lists the ocr_*.json files in the temp folder sorted by full path in descending order and
    /// stores only their file names. The collection is cleared first, so it always shows the
    /// current folder contents.
    /// </summary>
    public void LoadHistoryFiles()
    {
        var files = Directory.GetFiles(AppPaths.tempDir, "ocr_*.json")
                            .OrderByDescending(f => f);

        HistoryFiles.Clear();
        foreach (var file in files)
        {
            HistoryFiles.Add(Path.GetFileName(file));
        }
    }

    private string _windowTitle = "PDF.NET";
    public string WindowTitle
    {
        get => _windowTitle;
        set
        {
            if (_windowTitle != value)
            {
                _windowTitle = value;
                OnPropertyChanged(nameof(WindowTitle));
            }
        }
    }
    public ObservableCollection<string> FavoriteDirectories { get; } = new ObservableCollection<string>();

    /// <summary>
    /// One item per LineCap enum value, in declaration order, built once when the view model is
    /// created.
    /// </summary>
    public ObservableCollection<LineCapItem> LineCapItems { get; } =
        new ObservableCollection<LineCapItem>(Enum.GetValues(typeof(LineCap)).Cast<LineCap>().Select(cap => new LineCapItem { Cap = cap }));

    private static string old_favoriteFilePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), $"pdfnet_favorite.json");
    private static string favoriteFilePath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), $"pdfnet_favorite_{System.Environment.MachineName}.json");

    /// <summary>
    /// AddDirectoryCommand uses the non-generic PDFNET.RelayCommand with no can-execute delegate.
    /// RemoveFavoriteCommand uses the nested RelayCommand&lt;string&gt;, which ignores parameters
    /// that are not strings.
    /// </summary>
    public mainViewModel()
    {
        AddDirectoryCommand = new PDFNET.RelayCommand(AddDirectory, null);
        RemoveFavoriteCommand = new RelayCommand<string>(RemoveFavorite);
    }

    /// <summary>
    /// Overwrites the per-machine favorites JSON with the current list and selection. Write errors
    /// are not caught here, so they reach the caller.
    /// </summary>
    public void SaveFavoriteState()
    {
        var state = new FavoriteDirectoryState
        {
            FavoriteDirectories = FavoriteDirectories.ToList(),
            SelectedDirectory = SelectedDirectory
        };

        var json = JsonConvert.SerializeObject(state, Formatting.Indented);;
        File.WriteAllText(favoriteFilePath, json, Encoding.UTF8);
    }

    /// <summary>
    /// The list is cleared first, and an old favorites file is renamed to the per-machine name if
    /// needed. A read or parse error is swallowed, and an empty result gets the placeholder
    /// "Favorite Folders" so that index 0 always exists. With SelectDirectory true and a parsed
    /// file, the saved selection is restored as stored, even if it is null or no longer in the
    /// list. Otherwise the first entry is selected.
    /// </summary>
    public void LoadFavoriteState(bool SelectDirectory = true)
    {
        FavoriteDirectoryState? state_temp = null;
        FavoriteDirectories.Clear();
        if (!File.Exists(favoriteFilePath))
        {
            if (File.Exists(old_favoriteFilePath))
                File.Move(old_favoriteFilePath, favoriteFilePath);
        }
        if (File.Exists(favoriteFilePath))
        {
            try
            {
                var json = File.ReadAllText(favoriteFilePath, Encoding.UTF8);
                var state = JsonConvert.DeserializeObject<FavoriteDirectoryState>(json);
                state_temp = state;
                if (state != null)
                {
                    foreach (var dir in state.FavoriteDirectories)
                        FavoriteDirectories.Add(dir);
                }
            }
            catch
            {
            }
        }
        if(FavoriteDirectories.Count == 0)
        {
            FavoriteDirectories.Add("Favorite Folders");
        }
        if (SelectDirectory && state_temp != null)
        {
            SelectedDirectory = state_temp.SelectedDirectory;
        }
        else
        {
            SelectedDirectory = FavoriteDirectories[0];
        }
    }

    /// <summary>
    /// Depth-first search that checks the node itself and then every descendant through
    /// AllChildren. It returns on the first exact, case-sensitive FullPath match.
    /// </summary>
    public bool ExistsInTree(TreeItem node, string fullPath)
    {
        if (node.FullPath == fullPath)
            return true;

        foreach (var child in node.AllChildren)
        {
            if (ExistsInTree(child, fullPath))
                return true;
        }

        return false;
    }


    /// <summary>
    /// Returns false for a blank path, for a path containing characters that GetInvalidPathChars
    /// reports, and for a file that does not exist. Any exception from the path checks also gives
    /// false.
    /// </summary>
    public bool IsValidFilePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;

        try
        {
            var invalidChars = System.IO.Path.GetInvalidPathChars();
            if (path.IndexOfAny(invalidChars) >= 0)
                return false;

            return File.Exists(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The same ID is looked up in the stamp, text and rectangle placement tables, and only the
    /// first matching row in each is updated. An ID that matches nothing changes nothing and leaves
    /// bEdited as it was.
    /// </summary>
    public void UpdateSize_PlacementTable(string ID, double _Width, double _Height)
    {
        var stampRow = dataSet1.DataTableStampPlacement
            .AsEnumerable()
            .FirstOrDefault(r => r.Field<string>("ID") == ID);
        if (stampRow != null)
        {
            stampRow["Width"] = _Width;
            stampRow["Height"] = _Height;
            bEdited = true;
        }
        var textRow = dataSet1.DataTableTextPlacement
            .AsEnumerable()
            .FirstOrDefault(r => r.Field<string>("ID") == ID);
        if (textRow != null)
        {
            textRow["Width"] = _Width;
            textRow["Height"] = _Height;
            bEdited = true;
        }
        var rectRow = dataSet1.DataTableRectPlacement
            .AsEnumerable()
            .FirstOrDefault(r => r.Field<string>("ID") == ID);
        if (rectRow != null)
        {
            rectRow["Width"] = _Width;
            rectRow["Height"] = _Height;
            bEdited = true;
        }
    }
    /// <summary>
    /// X and Y go into the Left and Top columns. For a rectangle row, X2 and Y2 are stored as Width
    /// and Height, and only when both are given. Stamp and text rows ignore X2 and Y2.
    /// </summary>
    public void UpdatePlacementTable(string ID, double X, double Y, double? X2 = null, double? Y2 = null)
    {
        var stampRow = dataSet1.DataTableStampPlacement
            .AsEnumerable()
            .FirstOrDefault(r => r.Field<string>("ID") == ID);
        if (stampRow != null)
        {
            stampRow["Left"] = X;
            stampRow["Top"] = Y;
            bEdited = true;
        }
        var textRow = dataSet1.DataTableTextPlacement
            .AsEnumerable()
            .FirstOrDefault(r => r.Field<string>("ID") == ID);
        if (textRow != null)
        {
            textRow["Left"] = X;
            textRow["Top"] = Y;
            bEdited = true;
        }
        var rectRow = dataSet1.DataTableRectPlacement
            .AsEnumerable()
            .FirstOrDefault(r => r.Field<string>("ID") == ID);
        if (rectRow != null)
        {
            if (X2 != null && Y2 != null)
            {
                rectRow["Width"] = X2;
                rectRow["Height"] = Y2;
            }
            rectRow["Left"] = X;
            rectRow["Top"] = Y;
            bEdited = true;
        }
    }

    /// <summary>
    /// Builds a .pdfnet archive next to the source file. It contains the page-ordered PDF as
    /// editing.pdf, the DataSet as schema-less XML, every stamp image under the temp stamp folder,
    /// and meta.json with the source path. The zip is built under a random temp name and then moved
    /// over any existing archive. bEdited is cleared only after that move succeeds.
    /// </summary>
    public void saveZipFile()
    {
        var tempPdf = Path.Combine(AppPaths.tempDir, Path.GetFileName(FirstFileName));
        // The archived PDF follows the current order of PageVM.PdfPages, so reordered or deleted
        // pages are saved as the user arranged them.
        RunPagingWorker(tempPdfPath_d, tempPdf, PageVM.PdfPages.ToList());
        var tempXml = Path.Combine(AppPaths.tempDir, "dataset.xml");
        dataSet1.WriteXml(tempXml, XmlWriteMode.IgnoreSchema);
        string tempZip = System.IO.Path.Combine(AppPaths.tempDir, System.IO.Path.GetRandomFileName() + ".zip");
        using (var archive = ZipFile.Open(tempZip, ZipArchiveMode.Update))
        {
            foreach (DataRow row in dataSet1.DataTableStampPlacement.Rows)
            {
                var _path = row["filename"].ToString();
                // Only images inside the temp stamp folder are packed, under their bare file
                // names. When two paths share a file name, the first one added is kept and the
                // later ones are skipped.
                if (_path.StartsWith(AppPaths.tempStampPath))
                {
                    var entryName = System.IO.Path.GetFileName(_path);
                    if (archive.GetEntry(entryName) == null)
                        archive.CreateEntryFromFile(_path, entryName);
                }
            }
            archive.CreateEntryFromFile(tempPdf, "editing.pdf");
            archive.CreateEntryFromFile(tempXml, "dataset.xml");

            using (var writer = new StreamWriter(archive.CreateEntry("meta.json").Open()))
            {
                var meta = new Dictionary<string, string?> {
                {"OriginalPdfPath", FirstFileName }
            };
                string metaJson = JsonConvert.SerializeObject(meta, Formatting.Indented);
                writer.Write(metaJson);
            }
        }

        // The archive takes the source file's folder and base name with a .pdfnet extension, so
        // report.pdf is saved as report.pdfnet beside it.
        string finalZip = System.IO.Path.Combine(Path.GetDirectoryName(FirstFileName), Path.GetFileNameWithoutExtension(FirstFileName)) + ".pdfnet";
        try
        {
            if (File.Exists(finalZip)) File.Delete(finalZip);
            File.Move(tempZip, finalZip);
            bEdited = false;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// Every .png entry is extracted into the temp stamp folder, overwriting files of the same
    /// name. dataset.xml is read into dataSet1, which is not cleared here, and editing.pdf is
    /// copied to outputPdfPath. The returned path is the archive path with its extension changed to
    /// .pdf. If meta.json, dataset.xml or editing.pdf is missing, GetEntry returns null and the
    /// following Open throws.
    /// </summary>
    public string readZip(string filename_pdfnet, string outputPdfPath)
    {
        string origin_pdf_path = "";
        using (var archive = ZipFile.Open(filename_pdfnet, ZipArchiveMode.Read))
        {
            foreach (var entry in archive.Entries)
            {
                if (entry.FullName.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    var destPath = System.IO.Path.Combine(AppPaths.tempStampPath, entry.Name);
                    entry.ExtractToFile(destPath, overwrite: true);
                }
            }

            var metaEntry = archive.GetEntry("meta.json");
            using (var stream = metaEntry.Open())
            using (var reader = new StreamReader(stream))
            {
                var meta = JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                origin_pdf_path = meta["OriginalPdfPath"];
                origin_pdf_path = Path.ChangeExtension(filename_pdfnet, ".pdf");
            }

            var xmlEntry = archive.GetEntry("dataset.xml");
            using (var stream = xmlEntry.Open())
            {
                dataSet1.ReadXml(stream);
            }

            var pdfEntry = archive.GetEntry("editing.pdf");
            using (var stream = pdfEntry.Open())
            using (var fileStream = new FileStream(outputPdfPath, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(fileStream);
            }
        }
        return origin_pdf_path;
    }

    /// <summary>
    /// The per-PC license file takes priority over the general one. Each line starts one
    /// asynchronous check, and CheckLicense returns before any of them finishes, so bFreeLicense
    /// changes later. An empty file starts no check and leaves the flag as it was. Only the absence
    /// of both files sets the free edition here.
    /// </summary>
    public void CheckLicense()
    {
        if (File.Exists(Config.pclicense_path))
        {
            using (StreamReader sr = new StreamReader(Config.pclicense_path, true))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    deleteWaterMark(line);
                }
            }
        }
        else
        {
            if (File.Exists(Config.license_path))
            {
                using (StreamReader sr = new StreamReader(Config.license_path, true))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        deleteWaterMark(line);
                    }
                }
            }
            else
            {
                bFreeLicense = true;
            }
        }
    }

    /// <summary>
    /// Reads the first line of the same license file as the ID and sends it, URL-escaped together
    /// with the machine name, to the license service. The response's success flag decides
    /// bFreeLicense. A network error, unreadable JSON or a null response is caught, traced and
    /// reported, and the flag keeps its previous value.
    /// </summary>
    private async void deleteWaterMark(string encryptedcode)
    {
        string id = "";
        string pcname = Environment.MachineName;
        if (File.Exists(Config.pclicense_path))
        {
            using (StreamReader sr = new StreamReader(Config.pclicense_path, true))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    id = line;
                    break;
                }
            }
        }
        else
        {
            if (File.Exists(Config.license_path))
            {
                using (StreamReader sr = new StreamReader(Config.license_path, true))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        id = line;
                        break;
                    }
                }
            }
        }
        try
        {
            var client = new HttpClient();
            string url = $"https://vendor.example/license/checklicense.php" +
                         $"?id={Uri.EscapeDataString(id)}&pcname={Uri.EscapeDataString(pcname)}";

            string json = await client.GetStringAsync(url);
            var result = JsonConvert.DeserializeObject<LicenseResponse>(json);
            if (result.success)
            {
                bFreeLicense = false;
            }
            else
            {
                bFreeLicense = true;
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.ToString());
            MessageBox.Show("ライセンスチェックに失敗しました");
        }
    }


    /// <summary>
    /// Swaps two page numbers across every placement table. Rows on SourcePageNumber move to
    /// DestPageNumber and rows on DestPageNumber move to SourcePageNumber. A DestPageNumber of 0
    /// deletes the source page's rows instead.
    /// </summary>
    public void DataTableStampPlacementRefresh(int SourcePageNumber, int DestPageNumber)
    {
        // Each row is tested once against its page value from before this loop, so a row moved
        // from Source to Dest is not swapped back. Example with Source 3 and Dest 1: rows on page
        // 3 become page 1, rows on page 1 become page 3, and all other rows are untouched.
        foreach (DataRow row in dataSet1.DataTableStampPlacement.Rows)
        {
            int _p = Convert.ToInt32(row["Page"]);
            if (_p == SourcePageNumber)
            {
                if (DestPageNumber == 0)
                {
                    row.Delete();
                }
                else
                {
                    row["Page"] = DestPageNumber;
                }
            }
            else
            {
                if (_p == DestPageNumber)
                    row["Page"] = SourcePageNumber;
            }
        }
        // AcceptChanges commits the rows marked by Delete, which removes them from the table, and
        // resets every row state to Unchanged.
        dataSet1.DataTableStampPlacement.AcceptChanges();

        foreach (DataRow row in dataSet1.DataTableTextPlacement.Rows)
        {
            int _p = Convert.ToInt32(row["Page"]);
            if (_p == SourcePageNumber)
            {
                if (DestPageNumber == 0)
                {
                    row.Delete();
                }
                else
                {
                    row["Page"] = DestPageNumber;
                }
            }
            else
            {
                if (_p == DestPageNumber)
                    row["Page"] = SourcePageNumber;
            }
        }
        dataSet1.DataTableTextPlacement.AcceptChanges();

        foreach (DataRow row in dataSet1.DataTableRectPlacement.Rows)
        {
            int _p = Convert.ToInt32(row["Page"]);
            if (_p == SourcePageNumber)
            {
                if (DestPageNumber == 0)
                {
                    row.Delete();
                }
                else
                {
                    row["Page"] = DestPageNumber;
                }
            }
            else
            {
                if (_p == DestPageNumber)
                    row["Page"] = SourcePageNumber;
            }
        }
        dataSet1.DataTableRectPlacement.AcceptChanges();

        foreach (DataRow row in dataSet1.DataTableAcroFieldMaster.Rows)
        {
            int _p = Convert.ToInt32(row["Page"]);
            if (_p == SourcePageNumber)
            {
                if (DestPageNumber == 0)
                {
                    row.Delete();
                }
                else
                {
                    row["Page"] = DestPageNumber;
                }
            }
            else
            {
                if (_p == DestPageNumber)
                    row["Page"] = SourcePageNumber;
            }
        }
        dataSet1.DataTableAcroFieldMaster.AcceptChanges();

        // AcroForm fields and annotations are swapped like the rows. When Dest is 0 they keep page 0
        // rather than being removed.
        if (acroForms != null && acroForms.fields != null)
        {
            for (int i = 0; i < acroForms.fields.Count; i++)
            {
                AcroField item = acroForms.fields[i];
                if (item.page == SourcePageNumber)
                {
                    item.page = DestPageNumber;
                }
                else if (item.page == DestPageNumber)
                {
                    item.page = SourcePageNumber;
                }
            }
        }
        if (annotations != null && annotations.annotations != null)
        {
            for (int i = 0; i < annotations.annotations.Count; i++)
            {
                AnnotationItem item = annotations.annotations[i];
                if (item.page == SourcePageNumber)
                {
                    item.page = DestPageNumber;
                }
                else if (item.page == DestPageNumber)
                {
                    item.page = SourcePageNumber;
                }
            }
        }
    }
    /// <summary>
    /// acroForms and annotations start with empty lists, so the page-swap and delete loops can run
    /// before any file has been loaded.
    /// </summary>
    public List<string> acroFormGuids = new List<string>();
    public AcroFormDefinition acroForms = new AcroFormDefinition { fields = new List<AcroField>() };

    public AnnotationDefinition annotations = new AnnotationDefinition { annotations = new List<AnnotationItem>() };
    /// <summary>
    /// The merge worker receives this path as an argument, and RunMergeIntoTempPdf deletes the file
    /// before each merge so that old field data is not reused.
    /// </summary>
    private string acroformjson = System.IO.Path.Combine(AppPaths.tempDir, "acroform.json");
    /// <summary>
    /// Read after each merge in OnFilesDropped. A first drop replaces the whole annotation list
    /// from it, and a later drop appends its entries with shifted page numbers.
    /// </summary>
    private string annotationjson = System.IO.Path.Combine(AppPaths.tempDir, "annotation.json");

    /// <summary>
    /// For each selected page, its stamp, text and rectangle rows and its annotations are removed.
    /// The pages are then removed, and the survivors are renumbered 1..n while the placement rows
    /// follow them. Example with pages 1, 2, 3 and page 2 deleted: the survivors are [1, 3],
    /// refresh(1,1) changes nothing, and refresh(3,2) moves page 3's rows to page 2. If every page
    /// is deleted, the loop does not run and tempPDFMAXPageNumber keeps its old value.
    /// </summary>
    public void DeletePage(ObservableCollection<PageRawInfo> selectedPages)
    {
        if (selectedPages == null)
            return;
        foreach (var page in selectedPages)
        {
            DeleteStampPlacementRows(page.PageNumber);
            annotations.annotations.RemoveAll(a => a.page == page.PageNumber);
            bEdited = true;
        }
        PageVM.DeleteSelectedPage();
        for (int i = 0; i < PageVM.PdfPages.Count; i++)
        {
            int _pagenum = PageVM.PdfPages[i].PageNumber;
            DataTableStampPlacementRefresh(_pagenum, (i + 1));
            PageVM.PdfPages[i].PageNumber = i + 1;
            tempPDFMAXPageNumber = i + 1;
        }
    }

    /// <summary>
    /// Runs the worker's "2in1" command on two page numbers of the source file. Output that appears
    /// is passed to OnFilesDropped, which normally appends it to PageVM.PdfPages because
    /// IsFirstDrop is false by then. It is rendered and the output file is deleted. The worker is
    /// waited for synchronously, so the calling thread is held until it exits. A non-zero exit code
    /// returns false even if output was already appended.
    /// </summary>
    public async Task<bool> Run2in1(string sourceFilePath, int firstpage, int secondpage, string outputpath)
    {
        LoadingWindow loadingWindow = new LoadingWindow();
        loadingWindow.Owner = App.Current.MainWindow;
        loadingWindow.Title = "処理中";
        loadingWindow.textblock_msg.Text = "処理中です。しばらくお待ちください...";
        loadingWindow.Show();

        var psi = new ProcessStartInfo
        {
            FileName = Config.workerPath,
            ArgumentList = { "2in1", sourceFilePath, firstpage.ToString(), secondpage.ToString(), outputpath },
            UseShellExecute = false,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        using var proc = Process.Start(psi);
        // Standard error is read while the worker runs, so it cannot stall on a full pipe.
        string err = proc.StandardError.ReadToEnd();
        proc.WaitForExit();
        if (File.Exists(outputpath))
        {
            var addtemppages = await OnFilesDropped(new[] { outputpath });
            addtemppages = refreshimage(addtemppages);
            File.Delete(outputpath);
        }
        loadingWindow.Close();
        if (proc.ExitCode != 0)
        {
            MessageBox.Show("PDFNETWorker failed: " + err);
            return false;
        }

        return true;
    }


    /// <summary>
    /// Renders only the entries whose ImagePath is null, from the working PDF by
    /// OriginalPageNumber, and returns the same collection. A currentGen of 0 turns off the
    /// generation check. Otherwise the loop stops once PageVM.Generation moves on, for example when
    /// OnFilesDropped starts a new load. The check runs after rendering, so the last rendered page
    /// is then dropped.
    /// </summary>
    public ObservableCollection<PageRawInfo> refreshimage(ObservableCollection<PageRawInfo> pages, int currentGen = 0)
    {
        int thisGeneration = currentGen;
        for (int i = 0; i < pages.Count; i++)
        {
            var item = pages[i];
            if (item != null && item.ImagePath == null)
            {
                int originalPageNumber = item.OriginalPageNumber;
                var _page = PageVM.RunWorkerPage(tempPdfPath_d, "", originalPageNumber);
                if (thisGeneration != PageVM.Generation && currentGen != 0)
                {
                    break;
                }
                // The collection is bound to the UI, so each replacement is made synchronously on
                // the dispatcher thread. Invoke blocks until the assignment is done, so the loop
                // index cannot change before it is used.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    pages[i] = _page;
                });
            }
        }
        return pages;
    }
    /// <summary>
    /// Runs the worker's "gettext" command for one page and writes the result to outputpath. There
    /// is no await inside, so the whole call runs synchronously on the caller's thread. A non-zero
    /// exit code shows the worker's error text and returns false.
    /// </summary>
    public async Task<bool> RunGetText(string sourceFilePath, int pageNumber, string outputpath)
    {
        var psi = new ProcessStartInfo
        {
            FileName = Config.workerPath,
            ArgumentList = { "gettext", sourceFilePath, pageNumber.ToString(), outputpath },
            UseShellExecute = false,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        using var proc = Process.Start(psi);
        // Standard error is read while the worker runs, so it cannot stall on a full pipe.
        string err = proc.StandardError.ReadToEnd();
        proc.WaitForExit();
        if (proc.ExitCode != 0)
        {
            MessageBox.Show("PDFNETWorker failed: " + err);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Same pattern as RunGetText with the "gettagtext" command, which covers the whole document
    /// and takes no page number.
    /// </summary>
    public async Task<bool> RunGetTagText(string sourceFilePath, string outputpath)
    {
        var psi = new ProcessStartInfo
        {
            FileName = Config.workerPath,
            ArgumentList = { "gettagtext", sourceFilePath, outputpath },
            UseShellExecute = false,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        using var proc = Process.Start(psi);
        // Standard error is read while the worker runs, so it cannot stall on a full pipe.
        string err = proc.StandardError.ReadToEnd();
        proc.WaitForExit();
        if (proc.ExitCode != 0)
        {
            MessageBox.Show("PDFNETWorker failed: " + err);
            return false;
        }
        return true;
    }
    /// <summary>
    /// The page list is serialized to JSON in a randomly named temp file, and its path is passed to
    /// the "paging" command. The worker builds dest from src in the order of that list. A non-zero
    /// exit code shows the error text and returns false.
    /// </summary>
    private static bool RunPagingWorker(string src, string dest, List<PageRawInfo> pages)
    {
        string pagesJsonPath = System.IO.Path.Combine(AppPaths.tempDir, System.IO.Path.GetRandomFileName());
        System.IO.File.WriteAllText(pagesJsonPath, JsonConvert.SerializeObject(pages));

        var psi = new ProcessStartInfo
        {
            FileName = Config.workerPath,
            ArgumentList = { "paging", src, dest, pagesJsonPath },
            UseShellExecute = false,
            RedirectStandardError = true
        };
        using var p = Process.Start(psi);
        // Standard error is read while the worker runs, so it cannot stall on a full pipe.
        var err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0)
        {
            System.Windows.MessageBox.Show("PDFNETWorker failed: " + err);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Saving has three steps: write the pages in order to an intermediate file, bring the
    /// watermark text rows in line with the license state, then stamp all placements into destFile,
    /// optionally turning every page into an image. With silentMode no loading window is shown. The
    /// helpers it calls can still show their own windows and messages.
    /// </summary>
    public void savePagesToPDF(string destFile, string EncryptNo = "", bool silentMode = false)
    {
        LoadingWindow loadingWindow = null;
        if (!silentMode)
        {
            loadingWindow = new LoadingWindow();
            loadingWindow.Owner = App.Current.MainWindow;
            loadingWindow.Title = "書込み中";
            loadingWindow.textblock_msg.Text = "書込み中です。しばらくお待ちください...";
            loadingWindow.Show();
        }

        // With no pages, nothing is written and the window is closed before returning.
        if (PageVM.PdfPages.Count == 0)
        {
            loadingWindow?.Close();
            return;
        }

        // The intermediate file takes the destination name plus ".paging", so out.pdf becomes
        // out.pdf.paging. If that path equals the working PDF, ".tmp" is appended so that the
        // source is not overwritten while it is being read.
        var paging_pdf = destFile + ".paging";
        var src = tempPdfPath_d;
        if (paging_pdf == src) paging_pdf += ".tmp";
        RunPagingWorker(src, paging_pdf, PageVM.PdfPages.ToList());

        // Free edition: each page without a row for its own page number gets a watermark text row
        // with ID watermark_N and Page N. Licensed: existing watermark rows are deleted. The rows
        // stay in dataSet1 after the save. Example: a free save of three pages adds watermark_1
        // through watermark_3, and a later save adds nothing more.
        for (int i=0; i < PageVM.PdfPages.Count; i++)
        {
            if (!(dataSet1.DataTableTextPlacement.AsEnumerable().Any(r => r.Field<string>("ID") == $"watermark_{i+1}" )) && !IsLicensed)
            {
                var wm_row = dataSet1.DataTableTextPlacement.NewDataTableTextPlacementRow();
                wm_row.ID = $"watermark_{i+1}";
                wm_row.Left = 0.4f;
                wm_row.Top = 0.98f;
                wm_row.Style = 0;
                wm_row.Page = (short)(i+1);
                wm_row.URL = "https://vendor.example/pdfnet";
                wm_row.Text = "Generated with PDFNET Free Edition";
                wm_row.Font = "Meiryo";
                wm_row.Size = 10.0;
                wm_row.ColorARGB = 0xCCCCCC;
                wm_row.Width = 250.0;
                wm_row.Height = 20.0;
                wm_row.Rotation = 0;
                wm_row.zindex = 0;
                dataSet1.DataTableTextPlacement.Rows.Add(wm_row);
            }
            else if ((dataSet1.DataTableTextPlacement.AsEnumerable().Any(r => r.Field<string>("ID") == $"watermark_{i+1}")) && IsLicensed)
            {
                var rows = dataSet1.DataTableTextPlacement.AsEnumerable()
                    .Where(r => r.Field<string>("ID") == $"watermark_{i+1}")
                    .ToList();
                foreach (var row in rows)
                {
                    row.Delete();
                }
                dataSet1.DataTableTextPlacement.AcceptChanges();
            }
        }

        // Removing the text layer means stamping into a temp "Embed" file first. That file's pages
        // are then loaded and handed to the image-only worker, which writes destFile. Without this
        // option the stamp step writes destFile directly.
        if (RemoveTextLayer)
        {
            string temp_embed = System.IO.Path.Combine(AppPaths.tempDir, "Embed");
            RunEmbedStamp(paging_pdf, temp_embed, EncryptNo, silentMode);
            var result = PageVM.RunLoadPdfPagesRaw(temp_embed, "");
            RunImageOnlyWorker(result, destFile);
            if (File.Exists(temp_embed)) File.Delete(temp_embed);
        }
        else
        {
            RunEmbedStamp(paging_pdf, destFile, EncryptNo, silentMode);
        }

        // The intermediate paging file is deleted unless it is itself the destination.
        if (destFile != paging_pdf)
        {
            if (File.Exists(paging_pdf)) File.Delete(paging_pdf);
        }

        if (loadingWindow != null)
        {
            loadingWindow.Dispatcher.Invoke(() =>
            {
                loadingWindow.Close();
            });
        }
    }

    /// <summary>
    /// The page list is serialized to a random temp JSON file, and the "imageonly" worker writes
    /// outputPdfPath from it. This method always shows its own loading window, whatever silentMode
    /// the caller used. A worker failure or an exception is shown in a message box and returns
    /// false.
    /// </summary>
    public bool RunImageOnlyWorker(ObservableCollection<PageRawInfo> pages, string outputPdfPath)
    {
        LoadingWindow loadingWindow = new LoadingWindow();
        loadingWindow.Owner = App.Current.MainWindow;
        loadingWindow.Title = "書込中";
        loadingWindow.textblock_msg.Text = "書込み中です。しばらくお待ちください...";
        loadingWindow.Show();
        try
        {
            string pagesJsonPath = System.IO.Path.Combine(AppPaths.tempDir, System.IO.Path.GetRandomFileName());
            System.IO.File.WriteAllText(pagesJsonPath, JsonConvert.SerializeObject(pages));

            var psi = new ProcessStartInfo
            {
                FileName = Config.workerPath,
                ArgumentList = { "imageonly", pagesJsonPath, outputPdfPath },
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using var proc = Process.Start(psi);
            // Standard error is read (standard output drained beside it) while the worker runs, so
            // it cannot stall on a full pipe.
            _ = proc.StandardOutput.ReadToEndAsync();
            string err = proc.StandardError.ReadToEnd();
            proc.WaitForExit();

            if (proc.ExitCode != 0)
            {
                MessageBox.Show("PDFNETWorker failed:\n" + err);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Worker 呼び出し中に例外が発生しました:\n{ex}");
            return false;
        }
        finally
        {
            if (loadingWindow != null)
            {
                loadingWindow.Dispatcher.Invoke(() =>
                {
                    loadingWindow.Close();
                });
            }
        }
    }


    /// <summary>
    /// The whole of dataSet1 is written with its schema to a random temp XML file and passed to the
    /// "stamp" command together with EncryptNo. The worker gets 30 seconds. After that it is killed
    /// and false is returned. The loading window is closed in finally on every path.
    /// </summary>
    public bool RunEmbedStamp(string inputPdf, string outputPdf, string EncryptNo, bool silentMode = false)
    {
        LoadingWindow loadingWindow = null;
        if (!silentMode)
        {
            loadingWindow = new LoadingWindow();
            loadingWindow.Owner = App.Current.MainWindow;
            loadingWindow.Title = "Embed処理中";
            loadingWindow.textblock_msg.Text = "処理中です。しばらくお待ちください...";
            loadingWindow.Show();
        }
        try
        {
            string stampsXmlPath = System.IO.Path.Combine(AppPaths.tempDir, System.IO.Path.GetRandomFileName());
            dataSet1.WriteXml(stampsXmlPath, XmlWriteMode.WriteSchema);

            var psi = new ProcessStartInfo
            {
                FileName = Config.workerPath,
                ArgumentList = { "stamp", inputPdf, outputPdf, stampsXmlPath, EncryptNo },
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using var proc = Process.Start(psi);
            // Both redirected streams are read while the worker runs, so it cannot stall on a full
            // pipe.
            _ = proc.StandardOutput.ReadToEndAsync();
            // Standard error is read asynchronously so the timed wait below can expire. Its Result
            // is read only after the process has exited with an error.
            var errorText = proc.StandardError.ReadToEndAsync();
            if (!proc.WaitForExit(30000))
            {
                try { proc.Kill(); } catch { }
                MessageBox.Show("PDFNETWorker が応答しませんでした（タイムアウト）。\nPDF が壊れている可能性があります。\n注釈の文字数を減らして再保存してください");
                return false;
            }

            if (proc.ExitCode != 0)
            {
                string err = errorText.Result;
                MessageBox.Show("PDFNETWorker failed:\n" + err);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Worker 呼び出し中に例外が発生しました:\n{ex}");
            return false;
        }
        finally
        {
            if (loadingWindow != null)
            {
                loadingWindow.Dispatcher.Invoke(() =>
                {
                    loadingWindow.Close();
                });
            }
        }
    }

    /// <summary>
    /// Lays the text out with WPF FormattedText at the main window's DPI and divides the total
    /// height by the number of newline-separated lines. Example: "a\nb" with a height of 40 gives
    /// 20. Empty text still splits into one part, so the division never uses zero. A trailing
    /// newline counts as an extra line. Application.Current.MainWindow must be available.
    /// </summary>
    public double GetLineHeight(string text, string fontFamily, double fontSize)
    {
        var dpi = VisualTreeHelper.GetDpi(Application.Current.MainWindow);
        var formattedText = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface(fontFamily),
            fontSize,
            Brushes.Black,
            dpi.PixelsPerDip);

        double totalHeight = formattedText.Height;
        int lineCount = text.Split('\n').Length;

        return totalHeight / lineCount;
    }
    public int ProgressValue { get; set; }

    private bool _isLoading = false;
    /// <summary>
    /// Setting IsLoading also switches IsLoadingVisibility between Visible and Collapsed, so
    /// bindings can use either property.
    /// </summary>
    public bool IsLoading
    {
        get => _isLoading;
        set
        {
            if (_isLoading != value)
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
                IsLoadingVisibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    private Visibility _isLoadingVisibility = Visibility.Collapsed;
    public Visibility IsLoadingVisibility
    {
        get => _isLoadingVisibility;
        set
        {
            if (_isLoadingVisibility != value)
            {
                _isLoadingVisibility = value;
                OnPropertyChanged(nameof(IsLoadingVisibility));
            }
        }
    }
    private string _selectedStampPath;
    public string SelectedStampPath
    {
        get => _selectedStampPath;
        set
        {
            if (_selectedStampPath != value)
            {
                _selectedStampPath = value;
                OnPropertyChanged(nameof(SelectedStampPath));
            }
        }
    }

    /// <summary>
    /// The stamp library table is cleared first. The file is read into a separate table and then
    /// merged in. A missing or unreadable file is swallowed and leaves the library empty.
    /// </summary>
    public void LoadStampsFromXML()
    {
        dataSet1.DataTableStamp.Clear();
        try
        {
            DataSet1.DataTableStampDataTable StampTable = new DataSet1.DataTableStampDataTable();
            StampTable.ReadXml(configfile);
            dataSet1.DataTableStamp.Merge(StampTable);
        }
        catch { }
    }

    /// <summary>
    /// When no document is loaded yet, the temp PDFs are deleted and FirstFileName becomes a free
    /// "_blank.pdf" name on the Desktop. The worker's new page is appended and the pages are
    /// renumbered. A MakeBlankPage log row then records the new page count as ID and the page's
    /// JSON as Param1. If the worker returns null, nothing else changes and IsFirstDrop stays as it
    /// was.
    /// </summary>
    public void MakeBlankPage(string papersize = "A4", double WidthPt = 595.00, double HeightPt = 842.00)
    {
        LoadingWindow loadingWindow = new LoadingWindow();
        loadingWindow.Owner = App.Current.MainWindow;
        loadingWindow.Title = "作成中";
        loadingWindow.textblock_msg.Text = "作成中です。しばらくお待ちください...";
        loadingWindow.Show();
        if (IsFirstDrop)
        {
            deleteTempPDFFile();
            FirstFileName = GetUniqueFilePath(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "_blank.pdf"));
        }
        var data = PageVM.MakeBlankPageFromWorker(papersize, WidthPt, HeightPt);
        if (data != null)
        {
            string tmp = JsonConvert.SerializeObject(data.PageInfo[0], Formatting.Indented);
            PageVM.PdfPages.Add(data.PageInfo[0]);
            int bgindex = PageVM.PdfPages.Count;
            tempPDFMAXPageNumber = PageVM.UpdatePageNumbers(true);

            undoIndex = Add2logRow("MakeBlankPage", ID: bgindex.ToString(), Param1: tmp);

            IsFirstDrop = false;
            bEdited = true;
        }
        loadingWindow.Close();
    }

    /// <summary>
    /// Appends an increasing counter before the extension until no file exists at the path.
    /// Example: with _blank.pdf and _blank(1).pdf both present, _blank(2).pdf is returned. The
    /// check and any later write are separate steps.
    /// </summary>
    public string GetUniqueFilePath(string basePath)
    {
        string directory = System.IO.Path.GetDirectoryName(basePath);
        string filenameWithoutExt = System.IO.Path.GetFileNameWithoutExtension(basePath);
        string extension = System.IO.Path.GetExtension(basePath);

        string uniquePath = basePath;
        int counter = 1;

        while (File.Exists(uniquePath))
        {
            string newFileName = $"{filenameWithoutExt}({counter}){extension}";
            uniquePath = System.IO.Path.Combine(directory, newFileName);
            counter++;
        }

        return uniquePath;
    }

    /// <summary>
    /// Removes the stamp, text and rectangle rows whose Page equals pageNumber. Page is read as
    /// short. The AcroField master and the annotation list are not touched here. Matches are
    /// collected with ToList before Delete, so the table is not changed while it is being
    /// enumerated.
    /// </summary>
    public void DeleteStampPlacementRows(int pageNumber)
    {
        if (dataSet1.DataTableStampPlacement == null) return;

        var targetRows = dataSet1.DataTableStampPlacement
            .AsEnumerable()
            .Where(r => r.Field<short>("Page") == pageNumber)
            .ToList();

        foreach (var row in targetRows)
        {
            row.Delete();
        }
        dataSet1.DataTableStampPlacement.AcceptChanges();

        var targetRows2 = dataSet1.DataTableTextPlacement
            .AsEnumerable()
            .Where(r => r.Field<short>("Page") == pageNumber)
            .ToList();

        foreach (var row in targetRows2)
        {
            row.Delete();
        }
        dataSet1.DataTableTextPlacement.AcceptChanges();

        var targetRows3 = dataSet1.DataTableRectPlacement
            .AsEnumerable()
            .Where(r => r.Field<short>("Page") == pageNumber)
            .ToList();

        foreach (var row in targetRows3)
        {
            row.Delete();
        }
        dataSet1.DataTableRectPlacement.AcceptChanges();

    }

    /// <summary>
    /// Adding an action cuts off the redo branch. Log rows with an index above undoIndex and redo
    /// rows with an index of undoIndex or higher are deleted, and the new row gets undoIndex + 1.
    /// Callers store the returned index back into undoIndex. Example: log 0..4, two undos leave
    /// undoIndex at 2, and a new action deletes 3 and 4 and writes a new 3.
    /// </summary>
    public int Add2logRow(string Action, string? TableName = null, string? ID = null, string? Param1 = null, string? Param2 = null, string? Param3 = null)
    {
        int index = undoIndex;

        var rowsToDelete = dataSet1.DataTableLOG
            .Where(r => (int)r["index"] >= (index + 1))
            .ToList();

        if (rowsToDelete != null)
        {
            foreach (var row in rowsToDelete)
            {
                row.Delete();
            }
            var rowsToDelete_Redo = dataSet1.DataTableRedo
                .Where(r => (int)r["index"] >= index)
                .ToList();
            foreach (var row in rowsToDelete_Redo)
            {
                row.Delete();
            }

        }
        var log_Row = dataSet1.DataTableLOG.NewDataTableLOGRow();
        log_Row.index = index + 1;
        log_Row.Action = Action;
        log_Row.TableName = TableName;
        log_Row.ID = ID;
        log_Row.Param_JSON1 = Param1;
        log_Row.Param_JSON2 = Param2;
        log_Row.Param_JSON3 = Param3;
        dataSet1.DataTableLOG.AddDataTableLOGRow(log_Row);
        return log_Row.index;
    }

    /// <summary>
    /// The setter skips equal values, so the extra notification lets bindings refresh when the same
    /// stamp is picked again.
    /// </summary>
    public void SelectStamp(string path)
    {
        SelectedStampPath = path;
        OnPropertyChanged(nameof(SelectedStampPath));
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

    public event Action<string>? RequestTitleChange;
    public void SetFirstFileName(string value)
    {
        FirstFileName = value;
    }
    private string _firstFileName;
    public string FirstFileName
    {
        get => _firstFileName;
        set
        {
            _firstFileName = value;
            OnPropertyChanged(nameof(FirstFileName));
        }
    }


    private bool _bEdited = false;
    public bool bEdited
    {
        get => _bEdited;
        set
        {
            if (_bEdited != value)
            {
                _bEdited = value;
                OnPropertyChanged(nameof(bEdited));
            }
        }
    }


    public bool IsFirstDrop
    {
        get => _isFirstDrop;
        set
        {
            _isFirstDrop = value;
            OnPropertyChanged(nameof(IsFirstDrop));
        }
    }


    /// <summary>
    /// A plain counter with no change notification. The loaders set it to the highest page number
    /// after adding, deleting or renumbering pages.
    /// </summary>
    private int _tempPDFMAXPageNumber = 0;
    public int tempPDFMAXPageNumber
    {
        get => _tempPDFMAXPageNumber;
        set => _tempPDFMAXPageNumber = value;
    }

    /// <summary>
    /// Each temp PDF is deleted only if it exists. A delete that fails, for example on a locked
    /// file, is swallowed and the file is left in place.
    /// </summary>
    public void deleteTempPDFFile()
    {
        if (File.Exists(tempPdfPath))
        {
            try
            {
                File.Delete(tempPdfPath);
            }
            catch { }
        }
        if (File.Exists(tempPdfPath_d))
        {
            try
            {
                File.Delete(tempPdfPath_d);
            }
            catch { }
        }
    }

    /// <summary>
    /// PDF for drop
    /// </summary>
    public async Task<ObservableCollection<PageRawInfo>> OnFilesDropped(string[] files)
    {
        // Bumping the generation makes refreshimage loops still rendering for the previous load
        // stop early. A first drop starts a new page list at offset 0. A later drop appends to
        // PageVM.PdfPages itself, starting after the working PDF's current page count. Entries are
        // added for .pdf, .pdfnet, TIFF and other existing files. PageNumber counts within each
        // source file and is renumbered later by callers. Missing paths are pruned from the folder
        // tree.
        var sw = Stopwatch.StartNew();
        PageVM.IncrementGeneration();
        var generation = PageVM.Generation;
        var pages = PageVM.PdfPages;
        if (files == null) return pages;

        string SourceFileName = files[0];

        List<string> MissingFiles = new();
        int pageOffset = 0;
        if (IsFirstDrop)
        {
            pageOffset = 0;
            pages = new ObservableCollection<PageRawInfo>();
            deleteTempPDFFile();
        }
        else
        {
            if (File.Exists(tempPdfPath_d))
            {
                pageOffset = GetPageCountPdfium(tempPdfPath_d);
            }
        }
        foreach (var file in files)
        {
            if (file.ToLower().EndsWith(".pdf"))
            {
                // Counting may prompt for a password and keeps it in currentPDFPassword for the
                // merge below. A count of 0, which includes a cancelled prompt, skips the file
                // completely.
                int pageCount = GetPageCountPdfium(file);
                if (pageCount != 0)
                {
                    for (int i = 0; i < pageCount; i++)
                    {
                        pages.Add(new PageRawInfo
                        {
                            PageNumber = (i + 1),
                            OriginalPageNumber = (pageOffset + 1)
                        });
                        // pageOffset must advance once per page. For example, with 4 pages already
                        // merged, a 3-page PDF gets original pages 5, 6 and 7.
                        pageOffset++;
                    }
                    // The merge runs on the thread pool while TreeVM shows as busy. The code
                    // inside sets view model properties from that background thread.
                    TreeVM.IsBusy = true;
                    await Task.Run(() =>
                    {
                        JumpList.AddToRecentCategory(file);
                        RunMergeIntoTempPdf(file, currentPDFPassword);
                        // On the first file, the annotation list is replaced by the worker's
                        // annotation.json. On later files, the new annotations are shifted by the
                        // number of pages that came before this file. Example: 5 existing pages
                        // plus a 3-page PDF give pages.Count 8, so _addpagenum is 5 and an
                        // annotation on page 1 moves to page 6.
                        if (IsFirstDrop)
                        {
                            IsFirstDrop = false;
                            FirstFileName = SourceFileName;
                            if (File.Exists(annotationjson))
                            {
                                string old_annotations = File.ReadAllText(annotationjson);
                                annotations = JsonConvert.DeserializeObject<AnnotationDefinition>(old_annotations);
                            }
                        }
                        else
                        {
                            int _addpagenum = pages.Count - pageCount;
                            bEdited = true;
                            string new_annotfile = File.ReadAllText(annotationjson);
                            AnnotationDefinition new_annotations = JsonConvert.DeserializeObject<AnnotationDefinition>(new_annotfile);
                            foreach (var a in new_annotations.annotations)
                            {
                                a.page = a.page + _addpagenum;
                            }
                            annotations.annotations.AddRange(new_annotations.annotations);
                        }
                        // A working PDF with zero pages after the merge is deleted.
                        if (File.Exists(tempPdfPath_d))
                        {
                            if (GetPageCountPdfium(tempPdfPath_d) == 0)
                            {
                                try { deleteTempPDFFile(); } catch { }
                            }
                            else if (IsFirstDrop)
                            {
                                IsFirstDrop = false;
                                FirstFileName = SourceFileName;

                            }
                        }
                    });
                    TreeVM.IsBusy = false;
                }
            }
            // pdfネット
            else if (file.ToLower().EndsWith(".pdfnet"))
            {
                // An archive is loaded only if it contains editing.pdf. readZip also reads its
                // DataSet and stamp images, and its returned path becomes the document name on a
                // first drop. The extracted PDF is then counted and merged like a dropped PDF, but
                // without TreeVM's busy flag, the recent list or annotation handling.
                string filenet = file;
                string target = "editing.pdf";
                using (ZipArchive archive = ZipFile.OpenRead(filenet))
                {
                    if (archive.GetEntry(target)!=null)
                    {
                        string tempFolder = AppPaths.tempDir;
                        string tempFileName = Path.GetRandomFileName() + ".pdf";
                        string tempPdf = Path.Combine(tempFolder, tempFileName);
                        SourceFileName = readZip(filenet, tempPdf);
                        if (IsFirstDrop)
                        {
                            if (SourceFileName.Length > 0)
                            {
                                FirstFileName = SourceFileName;
                            }
                        }
                        int pageCount = GetPageCountPdfium(tempPdf);
                        for (int i = 0; i < pageCount; i++)
                        {
                            pages.Add(new PageRawInfo
                            {
                                PageNumber = (i + 1),
                                OriginalPageNumber = (pageOffset + 1)
                            });
                            pageOffset++;
                        }
                        await Task.Run(() =>
                        {
                            RunMergeIntoTempPdf(tempPdf, currentPDFPassword);
                            IsFirstDrop = false;
                        });
                    }
                }
            }

            else if (file.ToLower().EndsWith(".tif") || file.ToLower().EndsWith(".tiff"))
            {
                // The page count comes from the WPF TIFF decoder. If decoding throws, the file is
                // treated as a single page. The merge runs synchronously on the current thread,
                // without a password.
                int page_num = 1;
                try
                {
                    page_num = GetTiffPageCount(file);
                }
                catch { }
                for (int i = 0; i < page_num; i++)
                {
                    pages.Add(new PageRawInfo
                    {
                        PageNumber = (i + 1),
                        OriginalPageNumber = (pageOffset + 1)
                    });
                    pageOffset++;

                }
                RunMergeIntoTempPdf(file);
                if (IsFirstDrop)
                {
                    IsFirstDrop = false;
                    FirstFileName = SourceFileName;
                }
            }
            else
            {
                // Any other existing file counts as one page and is merged as is. A path that does
                // not exist is collected for removal from the folder tree.
                if (File.Exists(file))
                {
                    pages.Add(new PageRawInfo
                    {
                        PageNumber = 1,
                        OriginalPageNumber = (pageOffset + 1)
                    });
                    pageOffset++;
                    RunMergeIntoTempPdf(file);
                    if (IsFirstDrop)
                    {
                        IsFirstDrop = false;
                        FirstFileName = SourceFileName;
                    }
                }
                else
                {
                    MissingFiles.Add(file);
                }
            }
        }
        // Removal from the bound tree is done on the UI dispatcher. Every top-level node that
        // contains the missing path is searched.
        foreach (string missing in MissingFiles)
        {
            foreach (var child in TreeVM.FolderTreeItems)
            {
                if (ExistsInTree(child, missing))
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        RemoveNode(child, missing);
                    });
                }
            }

        }
        sw.Stop();
        return pages;
    }

    /// <summary>
    /// BitmapCacheOption.OnLoad decodes the frames while the decoder is being constructed, so
    /// Frames.Count is ready as soon as it exists.
    /// </summary>
    private int GetTiffPageCount(string path)
    {
        var decoder = new System.Windows.Media.Imaging.TiffBitmapDecoder(
            new Uri(path),
            System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
            System.Windows.Media.Imaging.BitmapCacheOption.OnLoad
        );

        return decoder.Frames.Count;
    }

    /// <summary>
    /// The whole file is read into memory once, and each attempt loads it with PdfiumViewer using
    /// the current password. Any load exception, not only a wrong password, opens the prompt. An
    /// empty or cancelled answer returns 0. Every answer entered is kept in currentPDFPassword for
    /// the later merge.
    /// </summary>
    public int GetPageCountPdfium(string path, string password = "")
    {
        var pdfBytes = System.IO.File.ReadAllBytes(path);
        currentPDFPassword = password;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                using var stream = new MemoryStream(pdfBytes);
                using var document = PdfDocument.Load(stream, currentPDFPassword);
                int pageCount = document.PageCount;
                sw.Stop();
                return pageCount;
            }
            catch
            {
                string pw = Microsoft.VisualBasic.Interaction.InputBox("PDF のパスワードを入力してください", "パスワード保護された PDF", "");
                currentPDFPassword = pw;
                if (string.IsNullOrEmpty(pw))
                {
                    return 0;
                }
            }
        }
    }

    /// <summary>
    /// Walks a snapshot of each child list, so removing a child does not break the loop. At each
    /// level only the first exact FullPath match is removed before returning from that level.
    /// </summary>
    private void RemoveNode(TreeItem node, string fullPath)
    {
        foreach (var child in node.AllChildren.ToList())
        {
            if (child.FullPath == fullPath)
            {
                node.AllChildren.Remove(child);
                return;
            }

            RemoveNode(child, fullPath);
        }
    }

    /// <summary>
    /// The old acroform.json is deleted first so that stale field data is not reused. The license
    /// flag is sent as "True" or "False". The input path and password are joined with '?' into one
    /// argument. Exit code 3 with no password prompts once and retries with what the user enters.
    /// If code 3 comes back when a password was given, the generic failure message is shown.
    /// </summary>
    public bool RunMergeIntoTempPdf(string inputPdf, string password = "")
    {
        try
        {
            if (File.Exists(acroformjson))
            {
                try
                {
                    File.Delete(acroformjson);
                }
                catch
                { }
            }

            bool _b_license = IsLicensed;
            string islicensedstr = _b_license.ToString();
            
            var psi = new ProcessStartInfo
            {
                FileName = Config.workerPath,
                WorkingDirectory = System.IO.Path.GetDirectoryName(Config.workerPath),
                ArgumentList = { "merge", $"{inputPdf}?{password}", islicensedstr, acroformjson },
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using var proc = Process.Start(psi);
            // Standard error is read (standard output drained beside it) while the worker runs, so
            // it cannot stall on a full pipe.
            _ = proc.StandardOutput.ReadToEndAsync();
            string err = proc.StandardError.ReadToEnd();
            proc.WaitForExit();

            if (proc.ExitCode == 3 && password == "")
            {
                string pw2 = Microsoft.VisualBasic.Interaction.InputBox("PDF のパスワードを入力してください", "パスワード保護された PDF", "");
                if (!string.IsNullOrEmpty(pw2))
                {
                    return RunMergeIntoTempPdf(inputPdf, pw2);
                }
                else
                {
                    return false;
                }
            }

            if (proc.ExitCode != 0)
            {
                MessageBox.Show("Merge failed:\n" + err);
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Worker 呼び出し中に例外が発生しました:\n{ex}");
            return false;
        }
    }

    private string _selectedDirectory;
    public string SelectedDirectory
    {
        get => _selectedDirectory;
        set
        {
            if (_selectedDirectory != value)
            {
                _selectedDirectory = value;
                OnPropertyChanged(nameof(SelectedDirectory));
            }
        }
    }
    public ICommand AddDirectoryCommand { get; }

    public ICommand RemoveFavoriteCommand { get; }

    /// <summary>
    /// The folder dialog opens at PageVM.CurrentPath when that folder exists. Choosing a folder
    /// already in the list shows a message and stops. A new folder is added and selected, unless
    /// the current path contains it as a substring. In that case the current selection is kept.
    /// </summary>
    private void AddDirectory()
    {
        var dialog = new System.Windows.Forms.FolderBrowserDialog();
        if (PageVM.CurrentPath != null)
        {
            if (Directory.Exists(PageVM.CurrentPath))
            {
                dialog.SelectedPath = PageVM.CurrentPath;
            }
        }

        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            foreach (string item in FavoriteDirectories)
            {
                if (item == dialog.SelectedPath)
                {
                    MessageBox.Show("すでにツリーに存在するパスです。");
                    return;
                }
            }
            if (!FavoriteDirectories.Contains(dialog.SelectedPath))
            {
                FavoriteDirectories.Add(dialog.SelectedPath);
            }
            if (PageVM.CurrentPath == null || !PageVM.CurrentPath.Contains(dialog.SelectedPath))
            {
                SelectedDirectory = dialog.SelectedPath;
            }
        }
    }

    /// <summary>
    /// If path was the only entry, FirstOrDefault returns null and SelectedDirectory becomes null
    /// before the entry is removed.
    /// </summary>
    private void RemoveFavorite(string path)
    {
        if (path == null)
        {
            return;
        }
        if (path != null)
        {
            // ComboBox は選択中の項目が消えると SelectedDirectory を空にするので、消す前に他を選ぶ
            if (SelectedDirectory == path)
            {
                SelectedDirectory = FavoriteDirectories.FirstOrDefault(d => d != path);
            }
            FavoriteDirectories.Remove(path);
        }
    }
    //---RelayCommand
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute;
        }

        public bool CanExecute(object parameter) => true;

        public event EventHandler? CanExecuteChanged;

        public void Execute(object parameter)
        {
            if (parameter is T typedParam)
            {
                _execute(typedParam);
            }
        }
    }

    /// <summary>
    /// "StartArrow:X,EndArrow:Y" → (start cap, end cap)
    /// </summary>
    public (LineCap start, LineCap end) ParseArrowUrl(string? url)
    {
        LineCap start = LineCap.None;
        LineCap end = LineCap.None;

        if (string.IsNullOrWhiteSpace(url))
            return (start, end);

        var parts = url.Split(',');
        if (parts.Length == 2)
        {
            var sv = parts[0];
            if (sv.Contains(":")) sv = sv.Split(':')[1];
            if (Enum.TryParse<LineCap>(sv, true, out var s))
                start = s;

            var ev = parts[1];
            if (ev.Contains(":")) ev = ev.Split(':')[1];
            if (Enum.TryParse<LineCap>(ev, true, out var e))
                end = e;
        }

        return (start, end);
    }
    /// <summary>
    /// Produces the same format that ParseArrowUrl reads, so a generated value parses back to the
    /// same pair of caps.
    /// </summary>
    public string GenerateArrowUrl(LineCap start, LineCap end) =>
        $"StartArrow:{start},EndArrow:{end}";

    /// <summary>
    /// Replaces every "StartArrow:" together with the characters up to the next comma. If sourceURL
    /// has no StartArrow part, it is returned unchanged and nothing is inserted.
    /// </summary>
    public string GenerateStartArrowUrl(LineCap start, string sourceURL)
    {
        return Regex.Replace(sourceURL, @"StartArrow:[^,]+", $"StartArrow:{start}");
    }

    /// <summary>
    /// Same as GenerateStartArrowUrl for the EndArrow part. Its value runs to the next comma or to
    /// the end of the string.
    /// </summary>
    public string GenerateEndArrowUrl(LineCap end, string sourceURL)
    {
        return Regex.Replace(sourceURL, @"EndArrow:[^,]+", $"EndArrow:{end}");
    }
}
