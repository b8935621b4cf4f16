/*
 * Keeps two lists of stamp images: permanent stamps and temporary stamps. A view model wraps two
 * typed DataTables in observable collections of StampItem. It exposes the last selected row's
 * size, transparency and colors as bindable properties that read and write that row directly. A
 * fixed list of standard seal sizes in millimetres is matched against the selected row's size, and
 * choosing one writes the converted pixel size back into the row. The user control behind it takes
 * images from dropped files or the clipboard, routes Delete keys and buttons to the right table,
 * keeps only one of its two list views selected, and on OK saves the permanent table to XML before
 * closing its window. reloadStampItems has to run after the tables are filled for rows already in
 * them to appear.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Markup;
using DataTable = System.Data.DataTable;
using DataRow = System.Data.DataRow;
using DataView = System.Data.DataView;
using Application = System.Windows.Application;
using MouseButtons = System.Windows.Forms.MouseButtons;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Drawing.Color;
using ColorDialog = System.Windows.Forms.ColorDialog;
using Control = System.Windows.Controls.Control;
using DataFormats = System.Windows.DataFormats;
using DialogResult = System.Windows.Forms.DialogResult;
using File = System.IO.File;
using IComponentConnector = System.Windows.Markup.IComponentConnector;
using IValueConverter = System.Windows.Data.IValueConverter;
using Image = System.Drawing.Image;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using MessageBox = System.Windows.MessageBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.IO.Path;
using ScrollBar = System.Windows.Controls.Primitives.ScrollBar;
using Selector = System.Windows.Controls.Primitives.Selector;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using EnhMetafile = System.Drawing.Imaging.Metafile;
using Font = System.Drawing.Font;
using Graphics = System.Drawing.Graphics;
using Bitmap = System.Drawing.Bitmap;

using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Data.Common;

namespace PDFNET
{
    /// <summary>
    /// Bindable state for the stamp dialog. Most size and color properties have no backing field:
    /// they parse the columns of LastSelectedStamp.Row on every read and write back into that row,
    /// so switching LastSelectedStamp switches all of them at once.
    /// </summary>
    public class StampListViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Standard seal sizes in millimetres. A pixel value is a millimetre value times 2.5, so a
        /// 12 mm seal becomes 30 px.
        /// </summary>
        public ObservableCollection<SealOption> SealOptions { get; set; }

        private SealOption _selectedOption;
        /// <summary>
        /// Choosing a seal resizes the selected row. For example, the 6 × 6 option writes 15 px
        /// into both height and width, and the rows' setters mark the list modified only if either
        /// value really changed.
        /// </summary>
        public SealOption SelectedOption
        {
            get => _selectedOption;
            set
            {
                // The field and the notification are updated even when no stamp is selected; the
                // row is written only when both a row and an option exist.
                _selectedOption = value;
                OnPropertyChanged(nameof(SelectedOption));

                if (LastSelectedStamp?.Row != null && value != null)
                {
                    // SelectedOption が変更されたら、DataRow の値も会わせて変更
                    // The option is held back while both sizes are written, so the check they run
                    // does not clear the seal just picked.
                    _selectedOption = null;
                    // The cast to short truncates: 13.5 mm gives 33.75, which is stored as 33.
                    StampHeight = (short)(value.Height * 2.5);  // 単位はpx。mm から px に変換
                    StampWidth = (short)(value.Width * 2.5);    // 単位はpx。mm から px に変換
                    _selectedOption = value;

                    // 画面表示を即時更新したいなら、OnPropertyChanged でバインドを更新
                    OnPropertyChanged(nameof(StampHeight));
                    OnPropertyChanged(nameof(StampWidth));
                }
            }
        }
        /// <summary>
        /// A plain notifying value held in this model. It is separate from the row-backed
        /// StampHeight and is never written by the code here.
        /// </summary>
        private double _height;
        public double Height
        {
            get => _height;
            set
            {
                _height = value;
                OnPropertyChanged(nameof(Height));
            }
        }
        public bool IsTransparent
        {
            // Reads the row's flag as text. With no stamp selected, the text "False" is parsed, so
            // the getter returns false.
            get => (bool.Parse(LastSelectedStamp?.Row?["flgtransparent"]?.ToString() ?? "False"));
            set
            {
                // Writes only on a real change, so rebinding the same value does not set
                // IsModified.
                if (LastSelectedStamp != null && bool.Parse(LastSelectedStamp?.Row?["flgtransparent"]?.ToString() ?? "False") != value)
                {
                    LastSelectedStamp.Row["flgtransparent"] = value;
                    IsModified = true;
                    OnPropertyChanged(nameof(IsTransparent));
                }
            }
        }

        /// <summary>
        /// A 32-bit ARGB value stored in the row. New stamps start at 16777215, which the color
        /// button splits into alpha 0 and red, green and blue 255.
        /// </summary>
        public int TransparentColor
        {
            get => (int.Parse(LastSelectedStamp?.Row?["transparentcolor"]?.ToString() ?? "0"));
            set
            {
                if (LastSelectedStamp != null && int.Parse(LastSelectedStamp?.Row?["transparentcolor"]?.ToString() ?? "0") != value)
                {
                    LastSelectedStamp.Row["transparentcolor"] = value;
                    IsModified = true;
                    OnPropertyChanged(nameof(TransparentColor));
                }
            }
        }
        /// <summary>
        /// Parsed as long from the row, defaulting to 0 when nothing is selected. Like the other
        /// row-backed setters, it writes only when the value differs.
        /// </summary>
        public long ForeColor
        {
            get => (long.Parse(LastSelectedStamp?.Row?["forecolor"]?.ToString() ?? "0"));
            set
            {
                if (LastSelectedStamp != null && long.Parse(LastSelectedStamp?.Row?["forecolor"]?.ToString() ?? "0") != value)
                {
                    LastSelectedStamp.Row["forecolor"] = value;
                    IsModified = true;
                    OnPropertyChanged(nameof(ForeColor));
                }
            }
        }

        private double _width;
        /// <summary>
        /// Another plain notifying value that is not tied to the row.
        /// </summary>
        public double Width
        {
            get => _width;
            set
            {
                _width = value;
                OnPropertyChanged(nameof(Width));
            }
        }

        /// <summary>
        /// Converts the row's width at 96/72, so a 30 px row gives 40. This is not the 2.5 factor
        /// that the millimetre properties use.
        /// </summary>
        public double StampWidthDIP => double.Parse(LastSelectedStamp?.Row?["width"]?.ToString() ?? "0") * 96 / 72;
        public double StampHeightDIP => double.Parse(LastSelectedStamp?.Row?["height"]?.ToString() ?? "0") * 96 / 72;
        public double StampHeightMm
        {
            // Derived from the row each time: 30 px reads back as 12 mm.
            get => StampHeight / 2.5;
            set
            {
                // Delegates to StampHeight, which writes the row and runs the seal consistency
                // check. Example: 10 mm becomes 25 px.
                StampHeight = (short)(value * 2.5);
                OnPropertyChanged(nameof(StampHeight));
                OnPropertyChanged(nameof(StampHeightMm));
            }
        }
        public double StampWidthMm
        {
            get => StampWidth / 2.5;
            set
            {
                // Same path as StampHeightMm for the width, truncated to short after multiplying
                // by 2.5.
                StampWidth = (short)(value * 2.5);
                OnPropertyChanged(nameof(StampWidth));
                OnPropertyChanged(nameof(StampWidthMm)); // 念のため再通知
            }
        }

        private bool _isModified;
        /// <summary>
        /// Only the view model sets this flag. It is raised by any row edit, addition or deletion,
        /// and cleared by SaveToXml. It notifies only when the value flips, and OkButton_Click uses
        /// it to decide whether to save.
        /// </summary>
        public bool IsModified
        {
            get { return (_isModified); }
            private set
            {
                if (_isModified != value)
                {
                    _isModified = value;
                    OnPropertyChanged(nameof(IsModified));
                }
            }
        }

        // 選択されたスタンプのサイズを取得・設定するプロパティ
        public short StampWidth
        {
            // Reads the row's width text, so a row with no stamp selected reads as 0.
            get => (short.Parse(LastSelectedStamp?.Row?["width"]?.ToString() ?? "0") );
            set
            {
                // Unlike the getter, this dereferences Row without a null check once a stamp is
                // selected.
                if (LastSelectedStamp != null && short.Parse(LastSelectedStamp.Row["width"]?.ToString() ?? "0") != value) // 値が変更された場合のみ
                {
                    LastSelectedStamp.Row["width"] = value;
                    IsModified = true;
                    OnPropertyChanged(nameof(StampWidth));
                    OnPropertyChanged(nameof(StampWidthDIP));
                    OnPropertyChanged(nameof(StampWidthMm));
                    // Runs after the row is written, so the check compares the option against the
                    // new size.
                    CheckSealOptionConsistency();
                }
            }
        }
        public short StampHeight
        {
            // Height counterpart of StampWidth, read from the row's "height" column.
            get => (short.Parse(LastSelectedStamp?.Row?["height"]?.ToString() ?? "0") );
            set
            {
                if (LastSelectedStamp != null && short.Parse(LastSelectedStamp.Row["height"]?.ToString() ?? "0") != value) // 値が変更された場合のみ
                {
                    LastSelectedStamp.Row["height"] = value;
                    IsModified = true;
                    OnPropertyChanged(nameof(StampHeight));
                    OnPropertyChanged(nameof(StampHeightDIP));
                    OnPropertyChanged(nameof(StampHeightMm));

                    // Same as the width setter: a height that no longer fits the chosen seal
                    // clears the seal selection.
                    CheckSealOptionConsistency();
                 }
            }
        }
        /// <summary>
        /// Clears the chosen seal when the row's size has drifted 0.1 mm or more from it. Example:
        /// option 12 × 12 with the width edited to 25 px gives 10 mm, a 2 mm gap, so the selection
        /// is dropped. It returns at once while SelectedOption is held at null, which is what lets
        /// the SelectedOption setter write both sizes.
        /// </summary>
        private void CheckSealOptionConsistency()
        {
            if (SelectedOption == null) return;

            double expectedHeight = StampHeight / 2.5;
            double expectedWidth = StampWidth / 2.5;

            // 現在の SelectedOption と値が異なるか
            if (Math.Abs(SelectedOption.Height - expectedHeight) >= 0.1 ||
                Math.Abs(SelectedOption.Width - expectedWidth) >= 0.1)
            {
                var previousOption = SelectedOption;

                // ComboBox を「未選択」「存在しない値」に見せかけて選択を解除
                _selectedOption = null;
                // Writes the field rather than the property, so the setter's resize logic does not
                // run again.
                OnPropertyChanged(nameof(SelectedOption));  // バインディング更新

                // Briefly setting and then clearing the first option gives the bound selector a
                // changed value to react to. This step is skipped when the previous option already
                // was the first one.
                if (SealOptions.Count > 0 && previousOption != SealOptions[0])
                {
                    _selectedOption = SealOptions[0];
                    OnPropertyChanged(nameof(SelectedOption));
                    // 一時的にセットして、即解除（副作用を最小化）
                    _selectedOption = null;
                    OnPropertyChanged(nameof(SelectedOption));
                }
            }
        }

        /// <summary>
        /// One item for each row of DataTableStamp whose file exists; it backs listview_stamp.
        /// </summary>
        public ObservableCollection<StampItem> StampItems { get; set; }
        /// <summary>
        /// Same for DataTableTempStamp; it backs listview_tempstamp.
        /// </summary>
        public ObservableCollection<StampItem> TempStampItems { get; set; }

        private StampItem _LastSelectedStamp;
        /// <summary>
        /// Called by the control on every selection change. It refreshes every row-backed property,
        /// then picks the first seal whose size lies within 0.1 mm of the row. For example, a 15 ×
        /// 15 px row is 6 × 6 mm, which matches the first option rather than the 6 × 5 oval.
        /// </summary>
        public StampItem LastSelectedStamp
        {
            get => _LastSelectedStamp;
            set
            {
                // Reassigning the same item does nothing, including no re-matching of the seal.
                if (_LastSelectedStamp != value)
                {
                    _LastSelectedStamp = value;
                    OnPropertyChanged(nameof(LastSelectedStamp));
                    OnPropertyChanged(nameof(StampWidth));
                    OnPropertyChanged(nameof(StampHeight));
                    OnPropertyChanged(nameof(StampWidthDIP));
                    OnPropertyChanged(nameof(StampHeightDIP));
                    OnPropertyChanged(nameof(StampWidthMm));
                    OnPropertyChanged(nameof(StampHeightMm));
                    OnPropertyChanged(nameof(IsTransparent));
                    OnPropertyChanged(nameof(TransparentColor));
                    OnPropertyChanged(nameof(ForeColor));
                    (DeleteCommand as RelayCommand)?.RaiseCanExecuteChanged();

                    if (value?.Row != null)
                    {
                        double heightMm = double.Parse(value.Row["height"]?.ToString() ?? "0") / 2.5;
                        double widthMm = double.Parse(value.Row["width"]?.ToString() ?? "0") / 2.5;
                        var match = SealOptions.FirstOrDefault(opt =>
                            Math.Abs(opt.Height - heightMm) < 0.1 &&
                            Math.Abs(opt.Width - widthMm) < 0.1);
                        // When nothing matches, match is null and SelectedOption is cleared. When
                        // there is a match, its setter writes the sizes the row already has, so
                        // IsModified stays unchanged.
                        SelectedOption = match;
                    }
                    else
                    {
                        SelectedOption = null;
                    }
                }
            }
        }

        // 削除ボタンの IsEnabled がバインドしているので変更を通知する
        private StampItem _selectedTempStamp;
        /// <summary>
        /// Set to null by DeleteSelectedStamp and by the control when the other list gets the
        /// selection.
        /// </summary>
        public StampItem SelectedTempStamp { get => _selectedTempStamp; set { _selectedTempStamp = value; OnPropertyChanged(nameof(SelectedTempStamp)); } }

        private StampItem _selectedStamp;
        public StampItem SelectedStamp { get => _selectedStamp; set { _selectedStamp = value; OnPropertyChanged(nameof(SelectedStamp)); } }

        /// <summary>
        /// Get-only with no initializer in this class.
        /// </summary>
        public ICommand DeleteCommand { get; }

        /// <summary>
        /// Permanent stamps: the only table SaveToXml writes.
        /// </summary>
        public DataSet1.DataTableStampDataTable DataTableStamp = new DataSet1.DataTableStampDataTable();
        /// <summary>
        /// Temporary stamps (clipboard and dropped images). They live only in memory here.
        /// </summary>
        public DataSet1.DataTableTempStampDataTable DataTableTempStamp = new DataSet1.DataTableTempStampDataTable();

        public StampListViewModel()
        {
            StampItems = new ObservableCollection<StampItem>();
            TempStampItems = new ObservableCollection<StampItem>();
            
            // SealOptions の初期化
            SealOptions = new ObservableCollection<SealOption>
            {
                new SealOption { Type = "訂正印", Height = 6, Width = 6 },
                new SealOption { Type = "訂正印", Height = 6, Width = 5,Note="楕円" },
                new SealOption { Type = "認印", Height = 10.5, Width = 10.5 },
                new SealOption { Type = "認印", Height = 12, Width = 12 ,Note="大"},
                new SealOption { Type = "銀行印", Height = 13.5, Width = 13.5 },
                new SealOption { Type = "実印", Height = 15, Width = 15 },
                new SealOption { Type = "法人銀行印", Height = 16.5, Width = 16.5 },
                new SealOption { Type = "法人代表印", Height = 18, Width = 18 },
                new SealOption { Type = "角印", Height = 21, Width = 21,Note="小" },
                new SealOption { Type = "角印", Height = 24, Width = 24,Note="中" }
            };
        }

        /// <summary>
        /// Rebuilds both collections from the tables. Rows whose file is missing are skipped in the
        /// list but stay in the table, so they are still saved.
        /// </summary>
        public void reloadStampItems()
        {
            StampItems.Clear();
            foreach (DataSet1.DataTableStampRow row in DataTableStamp)
            {
                if (File.Exists(row.filename))
                {
                    StampItems.Add(new StampItem { Row = row, Icon = Imaging.LoadStampImage(row.filename) });
                }
            }

            TempStampItems.Clear();
            foreach (DataRow row in DataTableTempStamp)
            {
                if (File.Exists(row["filename"]?.ToString() ?? ""))
                {
                    TempStampItems.Add(new StampItem { Row = row, Icon = Imaging.LoadStampImage(row["filename"]?.ToString() ?? "") });
                }
            }
        }

        /// <summary>
        /// Adds a row and an item for an image file. The shorter side is scaled to ShortSidePx and
        /// the aspect ratio is kept. IsModified is set before the existence check, so a missing
        /// path still marks the list modified and returns without adding anything.
        /// </summary>
        public void AddStampFromFile(string filePath, DataTable tbl,double ShortSidePx=30.0)
        {
            IsModified = true;
            if (!File.Exists(filePath)) return;

            // スタンプ画像を作成
            var image = Imaging.LoadStampImage(filePath);
            double width = image.Width;
            double height = image.Height;
            // Example with the default of 30: a 200 × 100 image gives width 200/100 × 30 = 60 and
            // height 30. A square image takes the else branch and becomes 30 × 30.
            if(width>height)
            {
                width /= height;
                width *= ShortSidePx;
                height = ShortSidePx;
            }
            else
            {
                height /= width;
                height *= ShortSidePx;
                width = ShortSidePx;
            }

            // データ追加
            DataRow r = tbl.NewRow();
            r["filename"] = filePath;
            r["width"] = width;
            r["height"] = height;
            r["defaultx"] = 0;
            r["defaulty"] = 0;
            // New stamps start with a transparent color of white with alpha 0, and transparency
            // switched off.
            r["forecolor"] = 100;
            r["transparentcolor"] = 16777215;
            r["flgtransparent"] = false;
            tbl.Rows.Add(r);

            var item = new StampItem
            {
                Row = r,
                Icon = image
            };

            // The collection is chosen by comparing table references, so tbl must be one of this
            // model's two tables.
            if (tbl == DataTableStamp)
            {
                StampItems.Add(item);
            }
            else
            {
                TempStampItems.Add(item);
            }
        }

        /// <summary>
        /// Raised by every property setter here, including the extra notifications sent for derived
        /// properties.
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Removes the selection belonging to the given table: SelectedStamp for DataTableStamp,
        /// otherwise SelectedTempStamp. It does nothing when that selection is null. The row leaves
        /// the table first, then the item leaves the collection, and the selection is cleared.
        /// </summary>
        public void DeleteSelectedStamp(DataTable tbl)
        {
            if (tbl == DataTableStamp)
            {
                if (SelectedStamp == null) return;
                IsModified = true;

                // テーブルから削除
                tbl.Rows.Remove(SelectedStamp.Row);

                // ObservableCollection からも削除
                StampItems.Remove(SelectedStamp);
                SelectedStamp = null; // 選択解除
            }
            else
            {
                if (SelectedTempStamp == null) return;
                IsModified = true;

                // テーブルから削除
                tbl.Rows.Remove(SelectedTempStamp.Row);

                // ObservableCollection からも削除
                TempStampItems.Remove(SelectedTempStamp);
                SelectedTempStamp = null; // 選択解除
            }
        }

        /// <summary>
        /// Writes only the permanent table, without schema. The temporary table is not written, and
        /// IsModified is cleared only if WriteXml returns without throwing.
        /// </summary>
        public void SaveToXml(string path)
        {
            DataTableStamp.WriteXml(path, XmlWriteMode.IgnoreSchema);
            IsModified = false;
        }
    }
    /// <summary>
    /// Wraps an Action as an ICommand and ignores the command parameter. With no predicate,
    /// CanExecute is always true.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;
        public void Execute(object parameter) => _execute();
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Callers must invoke this themselves; nothing here watches the predicate's inputs.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
    /// <summary>
    /// One-way converter: any non-null value gives true, and converting back throws.
    /// </summary>
    public class NullToBoolConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value != null;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>
    /// RegistStampUserControl.xaml の相互作用ロジック
    /// </summary>
    public partial class RegistStampUserControl : UserControl
    {
        /// <summary>
        /// The standard Windows clipboard format number for an enhanced metafile, passed to
        /// GetClipboardData.
        /// </summary>
        private const uint CF_ENHMETAFILE = 14;

        /// <summary>
        /// Set while listview_stamp_SelectionChanged clears the other list. Clearing it raises
        /// SelectionChanged again, and that nested call must return at once.
        /// </summary>
        private bool _suppressSelectionChanged = false; // 再帰防止フラグ
        public bool FreeLicense
        { get; set; }

        /// <summary>
        /// With a null file name, the copy is made in memory and belongs to this code, so it stays
        /// valid after the clipboard is closed and must be released with DeleteEnhMetaFile.
        /// </summary>
        [DllImport("gdi32.dll")]
        internal static extern nint CopyEnhMetaFile(nint hemfSrc, string lpszFile);

        [DllImport("gdi32.dll")]
        internal static extern bool DeleteEnhMetaFile(nint hemf);

        public RegistStampUserControl()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Adds each dropped image to the table behind the list that received the drop, chosen by
        /// comparing its ItemsSource with StampItems. Files with other extensions are skipped one
        /// by one, even though DragOver refuses mixed drops.
        /// </summary>
        private void StampListView_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var listView = (ListView)sender;
                var viewModel = DataContext as StampListViewModel;

                DataTable tbl = null;
                if(listView.ItemsSource ==viewModel.StampItems)
                {
                    tbl = viewModel.DataTableStamp;
                }
                else
                {
                    tbl = viewModel.DataTableTempStamp;
                }

                string [] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                foreach (var file in files)
                {
                    string lowerCaseExtension = Path.GetExtension(file).ToLower();
                    if (lowerCaseExtension == ".png" || lowerCaseExtension == ".jpg" || lowerCaseExtension == ".jpeg" ||
                        lowerCaseExtension == ".bmp" || lowerCaseExtension == ".gif" || lowerCaseExtension == ".emf" || lowerCaseExtension == ".wmf")
                    {

                        if (File.Exists(file))
                        {
                            viewModel?.AddStampFromFile(file, tbl);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Shows the copy cursor only when every dragged file has one of the image extensions; any
        /// other file makes the whole drag show None. Handled stops the list's own drag handling.
        /// </summary>
        private void StampListView_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = DragDropEffects.None;

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if (files.All(file => new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".emf", ".wmf" }
                    .Contains(Path.GetExtension(file).ToLower())))
                {
                    e.Effects = DragDropEffects.Copy;
                }
            }
            e.Handled = true;
        }
        private void StampListView_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            var listView = (ListView)sender;
            if (e.Key == Key.Delete) // Deleteキー
            {
                var vm = this.DataContext as StampListViewModel;
                // The table is chosen from the list that has focus, in the same way as a drop.
                vm?.DeleteSelectedStamp(listView.ItemsSource == vm.StampItems ? vm.DataTableStamp : vm.DataTableTempStamp);
            }
        }

        /// <summary>
        /// Saves only when something changed, to a per-machine file in Documents. A failed save
        /// shows a message but still closes the window with a true DialogResult.
        /// </summary>
        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            var vm = this.DataContext as StampListViewModel;
            if (vm?.IsModified == true)
            {
                try
                {
                    string path = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                        "pdfnetstamp_" + Environment.MachineName + ".xml"
                    );
                    vm.SaveToXml(path);  // ← XML保存のみ
                }
                catch (Exception)
                {
                    System.Windows.MessageBox.Show("スタンプテーブルの保存に失敗しました");
                }
            }

            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.DialogResult = true;
                window.Close();
            }
        }

        private void button_deletestamp_Click(object sender, RoutedEventArgs e)
        {
            // 同期的に、ビューモデルもしくはDataTableから削除することを優先
            var vm = this.DataContext as StampListViewModel;
            // Always acts on the permanent table and its selection.
            vm?.DeleteSelectedStamp(vm.DataTableStamp);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // 同期的に、ビューモデルもしくはDataTableから削除することを優先
            var vm = this.DataContext as StampListViewModel;
            // Always acts on the temporary table and its selection.
            vm?.DeleteSelectedStamp(vm.DataTableTempStamp);
        }
        /// <summary>
        /// Shared by both list views. It clears the other list and its view-model selection so that
        /// only one stamp is selected. It then makes the sender's item the LastSelectedStamp, which
        /// is null when the sender was just deselected.
        /// </summary>
        private void listview_stamp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppressSelectionChanged) return;
            
            var currentListView = (ListView)sender;
            var viewModel = DataContext as StampListViewModel;
            
            if (viewModel == null) return;
            
            _suppressSelectionChanged = true;
            // The flag must already be set here, because clearing the other list's SelectedItem
            // raises this handler for that list.
            if (currentListView == listview_tempstamp)
            {
                listview_stamp.SelectedItem = null;
                viewModel.SelectedStamp = null;
            }
            else
            {
                listview_tempstamp.SelectedItem = null;
                viewModel.SelectedTempStamp = null;
            }
            _suppressSelectionChanged = false;

            // 現在選択されているスタンプを更新
            if(viewModel != null)
            {
                viewModel.LastSelectedStamp = (StampItem)currentListView.SelectedItem;
            }
        }
        /// <summary>
        /// Green, thick border as drop feedback; DragLeave restores the gray border of width 1.
        /// </summary>
        private void listview_stamp_DragEnter(object sender, DragEventArgs e)
        {
            var listView = (ListView)sender;
            listView.BorderBrush = System.Windows.Media.Brushes.Green;
            listView.BorderThickness = new Thickness(3);
        }
        private void listview_stamp_DragLeave(object sender, DragEventArgs e)
        {
            var listView = (ListView)sender;
            listView.BorderBrush = System.Windows.Media.Brushes.Gray;
            listView.BorderThickness = new Thickness(1);
        }
        /// <summary>
        /// Returns the first name stmp_N.png that does not exist in the temporary stamp folder,
        /// counting from 0. If stmp_0 and stmp_1 exist, the result is stmp_2.png. The file is not
        /// created here.
        /// </summary>
        public string tempstampfilePath()
        {
            int cnt = 0;
            var fn = $"stmp_{cnt}.png";
            var path = Path.Combine(AppPaths.tempStampPath, fn);
            while (File.Exists(path))
            {
                cnt++;
                fn = $"stmp_{cnt}.png";
                path = Path.Combine(AppPaths.tempStampPath, fn);
            }
            return (path);
        }

        /// <summary>
        /// Writes the clipboard to a fresh temporary path and adds it as a temporary stamp. If the
        /// clipboard holds neither an image nor a metafile, no file is written, and
        /// AddStampFromFile only marks the list modified.
        /// </summary>
        private void button_clipboard2stamp_Click(object sender, RoutedEventArgs e)
        {
            var path = tempstampfilePath();
            this.saveClipBoard(path);
            var viewModel = DataContext as StampListViewModel;
            viewModel.AddStampFromFile(path, viewModel.DataTableTempStamp);
        }


        /// <summary>
        /// Saves a clipboard bitmap as PNG, or hands an enhanced metafile to saveClipBoard_Vector.
        /// Other contents are ignored, and FileMode.Create overwrites an existing file.
        /// </summary>
        public void saveClipBoard(string saveFilePath)
        {
            if (Clipboard.ContainsImage()) // ビットマップ形式の場合
            {
                // Converted to Bgra32 first (a 24-bit clipboard image too), so the pixels and the
                // stride fit the target, e.g. 32 bpp at width 100 gives a stride of 400.
                var image = new FormatConvertedBitmap(Clipboard.GetImage(), PixelFormats.Bgra32, null, 0);
                int width = image.PixelWidth;
                int height = image.PixelHeight;
                // Bgra32 has 32 bits per pixel, so this is width × 4 with no row padding, and the
                // buffer is height × stride bytes.
                int stride = width * (image.Format.BitsPerPixel / 8);

                byte[] pixels = new byte[height * stride];
                image.CopyPixels(pixels, stride, 0);

                // The copy keeps the source DPI, so the PNG records the same resolution as the
                // clipboard image.
                var writableBitmap = new WriteableBitmap(width, height, image.DpiX, image.DpiY, PixelFormats.Bgra32, null);
                writableBitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, stride, 0);

                using (var fileStream = new FileStream(saveFilePath, FileMode.Create))
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(writableBitmap));
                    encoder.Save(fileStream);
                }
            }
            else if (System.Windows.Clipboard.GetDataObject().GetDataPresent(System.Windows.DataFormats.EnhancedMetafile)) // ベクトル形式の場合
            {
                saveClipBoard_Vector(saveFilePath);
            }
            else
            {
                return;
            }
        }

        /// <summary>
        /// Opens a color dialog preset to the stored color and stores the pick back as a packed
        /// ARGB int. When the chosen color has alpha 255, the packed value is negative; opaque
        /// white, for example, gives -1.
        /// </summary>
        private void button_transparentcolor_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as StampListViewModel;

            // 色選択ダイアログを表示
            var colorDialog = new System.Windows.Forms.ColorDialog();

            int tr = viewModel.TransparentColor;

            // Splits the packed value into bytes: 16777215 gives a = 0 and r = g = b = 255.
            byte a= (byte)((tr >> 24) & 0xFF);
            byte r = (byte)((tr >> 16) & 0xFF);
            byte g = (byte)((tr >> 8) & 0xFF);
            byte b = (byte)(tr & 0xFF);
            colorDialog.Color = System.Drawing.Color.FromArgb(a, r, g, b);
            colorDialog.FullOpen = true;
            
            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tr = (colorDialog.Color.A << 24) | (colorDialog.Color.R << 16) | (colorDialog.Color.G << 8) | colorDialog.Color.B;
                viewModel.TransparentColor = tr;
            }
        }

        /// <summary>
        /// Renders the clipboard's enhanced metafile to a bitmap file at the size of its reference
        /// device. It leaves without writing anything when the clipboard cannot be opened or holds
        /// no metafile.
        /// </summary>
        private void saveClipBoard_Vector(string path)
        {
            nint hEmf = IntPtr.Zero;
            if (NativeMethods.OpenClipboard(IntPtr.Zero))
            {
                // The clipboard's own handle is valid only while the clipboard is open, so it is
                // copied before CloseClipboard.
                hEmf = CopyEnhMetaFile(NativeMethods.GetClipboardData(CF_ENHMETAFILE), null);
                NativeMethods.CloseClipboard();
            }

            if (hEmf == IntPtr.Zero) return;

            // The first call, with no buffer, returns the header size. The second call fills a
            // buffer of that size, and the buffer is freed right after marshalling.
            uint len = NativeMethods.GetEnhMetaFileHeader(hEmf, 0, IntPtr.Zero);
            nint ptr = Marshal.AllocHGlobal((int)len);
            NativeMethods.GetEnhMetaFileHeader(hEmf, len, ptr);

            var header = Marshal.PtrToStructure<NativeMethods.ENHMETAHEADER>(ptr);
            Marshal.FreeHGlobal(ptr);

            double widthMm = (header.rclFrame.right - header.rclFrame.left) / 100.0;  // 0.01mm単位 → mm
            double heightMm = (header.rclFrame.bottom - header.rclFrame.top) / 100.0;

            // Pixels per inch of the reference device. Example: 1920 px over 508 mm gives 1920 /
            // 20 = 96.
            double dpiX = header.szlDevice.cx / (header.szlMillimeters.cx / 25.4);
            double dpiY = header.szlDevice.cy / (header.szlMillimeters.cy / 25.4);

            // Example: a 5000-unit frame is 50 mm, and 50 / 25.4 × 96 ≈ 188.98, truncated to 188
            // px.
            int bmpWidth = (int)((widthMm / 25.4) * dpiX);
            int bmpHeight = (int)((heightMm / 25.4) * dpiY);

            using (var bmp = new Bitmap(bmpWidth, bmpHeight))
            using (var g = Graphics.FromImage(bmp))
            {
                IntPtr hdc = g.GetHdc();
                NativeMethods.RECT rect = new NativeMethods.RECT { left = 0, top = 0, right = bmpWidth, bottom = bmpHeight };
                NativeMethods.PlayEnhMetaFile(hdc, hEmf, ref rect);
                // The device context must be released before bmp.Save, while GDI+ still owns the
                // bitmap.
                g.ReleaseHdc(hdc);

                bmp.Save(path);
            }
            // Frees the in-memory copy made by CopyEnhMetaFile; the metafile on the clipboard is
            // not touched.
            DeleteEnhMetaFile(hEmf);
        }
        /// <summary>
        /// Renders a GDI+ Metafile onto white, turns pure white pixels transparent, and saves the
        /// result as PNG under a random name in the temp folder. Any exception is only written to
        /// the console, and the path is still returned even if no file was written.
        /// </summary>
        static string saveClipBoard(System.Drawing.Imaging.Metafile metafile)
        {
            string tmpFilename = Path.Combine(AppPaths.tempDir, Path.GetRandomFileName() + ".png");

            // Metafile を描画するための Bitmap を作成
            try
            {
                using (Bitmap bmp = new Bitmap(metafile.Width, metafile.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
                {
                    bmp.SetResolution(metafile.HorizontalResolution, metafile.VerticalResolution);

                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.Clear(Color.White); // 背景を白に設定

                        // Metafile を Bitmap に描画
                        Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                        // Each record's data is copied into a managed buffer, or passed as null
                        // when there is none, before PlayRecord replays it onto this Graphics.
                        // Returning true keeps the enumeration going.
                        g.EnumerateMetafile(metafile, rect,
                            (recordType, flags, dataSize, data, callbackData) =>
                            {
                                byte[] dataBuf = null;
                                if (data != IntPtr.Zero && dataSize > 0)
                                {
                                    dataBuf = new byte[dataSize];
                                    Marshal.Copy(data, dataBuf, 0, dataSize);
                                }

                                metafile.PlayRecord(recordType, flags, dataSize, dataBuf);
                                return true;
                            });
                    }
                    if (true)
                    {
                        // 透明部分を設定
                        Rectangle rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
                        // With Format32bppArgb, each pixel is 4 bytes in blue, green, red, alpha
                        // order, so stepping by 4 visits every pixel.
                        System.Drawing.Imaging.BitmapData bmpData = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, bmp.PixelFormat);
                        int stride = bmpData.Stride;
                        int bmpHeight = bmpData.Height;
                        byte[] pixels = new byte[stride * bmpHeight];
                        System.Runtime.InteropServices.Marshal.Copy(bmpData.Scan0, pixels, 0, pixels.Length);

                        // 白い部分を透明化
                        for (int i = 0; i < pixels.Length; i += 4)
                        {
                            byte blue = pixels[i];
                            byte green = pixels[i + 1];
                            byte red = pixels[i + 2];
                            byte alpha = pixels[i + 3];

                            // 白い部分の判定
                            if (blue == 255 && red == 255 && green == 255)
                            {
                                pixels[i + 3] = 0; // 透明に設定
                            }
                            else
                            {
                                // 非透明部分がアルファ値 0 になっている場合、255 に設定
                                pixels[i + 3] = 255;
                            }
                        }

                        // 修正後のピクセルデータを戻す
                        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, bmpData.Scan0, pixels.Length);
                        // The edited bytes are copied back before UnlockBits, because the locked
                        // buffer is what the bitmap keeps.
                        bmp.UnlockBits(bmpData);
                    }
                    // PNG 形式で保存
                    bmp.Save(tmpFilename, ImageFormat.Png);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("エラー: " + ex.Message);
            }

            return (tmpFilename);
        }
    }
}
