/*
 * Builds and serves the folder tree shown in a WPF TreeView. LoadFolderAsync shows a placeholder,
 * builds the root on a worker thread through LoadFolderTree, then puts the root into
 * FolderTreeItems. For a folder, LoadFirstLevel merges .pdf and .pdfnet files that share a base
 * name into one node and gives each subfolder a placeholder child. Each subfolder's OnExpanded
 * handler then fills it later through LoadChildrenLazy. A .zip or .pdfnet path is read as an
 * archive, and its whole entry tree is built at once. The sortOrder field sets the order at each
 * level, and the file also holds the binding converters and the move-parameter type.
 */
using QRCoder;
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using static PDFNET.MainWindow;

namespace PDFNET
{
    public class TreeViewViewModel : INotifyPropertyChanged
    {
        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            set
            {
                // Raises PropertyChanged on every assignment, even when the value is unchanged.
                _isBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }
        private string _selectedPath;
        public string SelectedPath
        {
            get => _selectedPath;
            set
            {
                _selectedPath = value;
                OnPropertyChanged(nameof(SelectedPath));
            }
        }
        /// <summary>
        /// Plain auto-properties, so changing them notifies no binding.
        /// </summary>
        public TreeItem SelectedNode { get; set; }
        public TreeItem RootItem { get; set; }
        private string _filterText;
        public string FilterText
        {
            get => _filterText;
            set
            {
                if (_filterText != value)
                {
                    _filterText = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FilterText)));
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        #region 文件夹加载
        /// <summary>
        /// The extension test ignores case, so "D:\docs\Book.PDFNET" is opened as an archive. Any
        /// other path is listed as a folder. The root's Name is the last path segment, and the root
        /// gets no expand handler.
        /// </summary>
        public TreeItem LoadFolderTree(string folderPath)
        {
            var result = new TreeItem()
            {
                Name = System.IO.Path.GetFileName(folderPath),
                FullPath = folderPath
            };

            // 判断是 ZIP 还是文件夹
            if (System.IO.Path.GetExtension(folderPath).Equals(".zip", StringComparison.OrdinalIgnoreCase) ||
                System.IO.Path.GetExtension(folderPath).Equals(".pdfnet", StringComparison.OrdinalIgnoreCase))
            {
                LoadZipChildren(result, folderPath);
            }
            else
            {
                LoadFirstLevel(result, FilterText);
            }
            return result;
        }

        /// <summary>
        /// Name order uses the default string comparison. The default branch, which returns the
        /// array unchanged, is reached only by a SortMode value outside the four named ones.
        /// </summary>
        private FileInfo[] SortFiles(FileInfo[] files)
        {
            switch (sortOrder)
            {
                case SortMode.NameAsc:
                    return files.OrderBy(f => f.Name).ToArray();
                case SortMode.NameDesc:
                    return files.OrderByDescending(f => f.Name).ToArray();
                case SortMode.DateAsc:
                    return files.OrderBy(f => f.LastWriteTime).ToArray();
                case SortMode.DateDesc:
                    return files.OrderByDescending(f => f.LastWriteTime).ToArray();
                default:
                    return files;
            }
        }

        private DirectoryInfo[] SortDirs(DirectoryInfo[] dirs)
        {
            switch (sortOrder)
            {
                case SortMode.NameAsc:
                    return dirs.OrderBy(d => d.Name).ToArray();
                case SortMode.NameDesc:
                    return dirs.OrderByDescending(d => d.Name).ToArray();
                case SortMode.DateAsc:
                    return dirs.OrderBy(d => d.LastWriteTime).ToArray();
                case SortMode.DateDesc:
                    return dirs.OrderByDescending(d => d.LastWriteTime).ToArray();
                default:
                    return dirs;
            }
        }
        /// <summary>
        /// Builds one level in three steps: .pdf files, then .pdfnet files, then subfolders. Each
        /// step has its own try, so a listing that fails only drops that step's nodes and the
        /// others still load. File nodes are added before folder nodes.
        /// </summary>
        private void LoadFirstLevel(TreeItem node, string keyword = "")
        {
            var dict = new Dictionary<string, TreeItem>();

            // 1️⃣ 查询 PDF 文件
            try
            {
                var dirInfo = new DirectoryInfo(node.FullPath);
                foreach (var file in SortFiles(dirInfo.GetFiles("*.pdf")))
                {
                    var baseName = System.IO.Path.GetFileNameWithoutExtension(file.Name);
                    // Files are keyed by name without extension, using the dictionary's
                    // case-sensitive default comparer. So "a.pdf" and "a.pdfnet" share the key
                    // "a", while "Doc.pdf" and "doc.pdfnet" stay two nodes.
                    dict[baseName] = new TreeItem()
                    {
                        Name = baseName,
                        FullPath = file.FullName,
                        HasPdf = true,
                        PdfPath = file.FullName,
                        IsLoaded = true // ✅ 文件项默认已加载
                    };
                    // On a merged node, the date stays the .pdf's date, because the .pdfnet branch
                    // below does not touch LastWriteTime.
                    dict[baseName].LastWriteTime = file.LastWriteTime;
                }
            }
            catch { }

            // 2️⃣ 查询 PDFNET 文件
            try
            {
                var dirInfo = new DirectoryInfo(node.FullPath);
                foreach (var file in SortFiles(dirInfo.GetFiles("*.pdfnet")))
                {
                    var baseName = System.IO.Path.GetFileNameWithoutExtension(file.Name);
                    if (!dict.ContainsKey(baseName))
                    {
                        dict[baseName] = new TreeItem()
                        {
                            Name = baseName,
                            FullPath = file.FullName,
                            HasPdfNet = true,
                            PdfNetPath = file.FullName,
                            LastWriteTime = file.LastWriteTime,
                            IsLoaded = true // ✅ 文件项默认已加载
                        };
                    }
                    else
                    {
                        // Merging keeps FullPath on the .pdf and only records the .pdfnet path
                        // beside it.
                        dict[baseName].HasPdfNet = true;
                        dict[baseName].PdfNetPath = file.FullName;
                    }
                }
            }
            catch { }

            // 添加文件节点
            foreach (var item in dict.Values)
            {
                item.Parent = node;
                node.AllChildren.Add(item);
            }

            // 3️⃣ 懒加载子目录
            try
            {
                var dirInfo = new DirectoryInfo(node.FullPath);
                foreach (var dir in SortDirs(dirInfo.GetDirectories()))
                {
                    var child = new TreeItem()
                    {
                        Name = dir.Name,
                        FullPath = dir.FullName,
                        IsLoaded = false,
                        Parent = node
                    };
                    child.LastWriteTime = dir.LastWriteTime;
                    // ⭐ 必须加入假节点，否则 TreeView 不显示展开按钮
                    child.AllChildren.Add(new TreeItem() { Name = "Loading...", IsDummy = true });

                    // 绑定展开事件
                    child.OnExpanded += async (s, e) =>
                    {
                        if (!child.IsLoaded)
                        {
                            Mouse.OverrideCursor = Cursors.Wait;
                            try
                            {
                                // Yields back to the dispatcher first, so the wait cursor and the
                                // expansion can be processed before the disk work starts.
                                await Task.Yield();
                                var children = await Task.Run(() => LoadChildrenLazy(child));
                                // Reads sortOrder at expansion time, so a folder opened after a
                                // sort change uses the new mode.
                                var sortedChildren = SortTreeItemList(children, sortOrder);
                                // AllChildren is swapped without a change notification. The
                                // display still updates because ApplyFilter clears and refills the
                                // existing VisibleChildren collection.
                                child.AllChildren = new ObservableCollection<TreeItem>(sortedChildren);
                                // Reached only on success. The catch path leaves IsLoaded false,
                                // so a later expand tries the listing again.
                                child.IsLoaded = true;
                                // 应用父级过滤
                                child.ApplyFilter("");
                            }
                            catch
                            {
                                // A folder that can't be listed (e.g. access denied) is shown empty.
                                child.AllChildren = new ObservableCollection<TreeItem>();
                                child.ApplyFilter("");
                            }
                            finally
                            {
                                // Clears the wait cursor after both success and failure.
                                Mouse.OverrideCursor = null;
                            }
                        }
                    };
                    node.AllChildren.Add(child);

                }
            }
            catch { }

            // 确保应用基础过滤
            node.ApplyFilter("");
        }
        // 🔹 统一排序方法
        private List<TreeItem> SortTreeItemList(IEnumerable<TreeItem> list, SortMode mode)
        {
            switch (mode)
            {
                case SortMode.NameAsc:
                    return list.OrderBy(x => x.Name).ToList();
                case SortMode.NameDesc:
                    return list.OrderByDescending(x => x.Name).ToList();
                case SortMode.DateAsc:
                    return list.OrderBy(x => x.LastWriteTime).ToList();
                case SortMode.DateDesc:
                    return list.OrderByDescending(x => x.LastWriteTime).ToList();
                default:
                    return list.ToList();
            }
        }

        /// <summary>
        /// Called on a worker thread by the expand handlers. It has no try, so a listing error
        /// reaches the handler's catch. Unlike LoadFirstLevel, it lists .pdf files and subfolders
        /// only, and it does no .pdfnet merging. The keyword argument does not affect the result.
        /// </summary>
        public List<TreeItem> LoadChildrenLazy(TreeItem node, string keyword = "")
        {
            var result = new List<TreeItem>();

            var dir = new DirectoryInfo(node.FullPath);
            // PDF 文件
            foreach (var file in dir.GetFiles("*.pdf"))
            {
                var child = new TreeItem()
                {
                    Name = System.IO.Path.GetFileNameWithoutExtension(file.Name),
                    FullPath = file.FullName,
                    HasPdf = true,
                    PdfPath = file.FullName,
                    IsLoaded = true,//文件一直是已加载状态
                    LastWriteTime = file.LastWriteTime,
                };
                result.Add(child);
            }

            // 文件夹（包括 pdfnet）
            foreach (var d in dir.GetDirectories())
            {
                var child = new TreeItem()
                {
                    Name = d.Name,
                    FullPath = d.FullName,
                    IsLoaded = false,
                    LastWriteTime = d.LastWriteTime,
                };
                // ⭐ 必须加入假节点，否则 TreeView 不显示展开按钮
                child.AllChildren.Add(new TreeItem() { Name = "Loading...", IsDummy = true });
                // 绑定展开事件
                child.OnExpanded += async (s, e) =>
                {
                    if (!child.IsLoaded)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        try
                        {
                            await Task.Yield();
                            var children = await Task.Run(() => LoadChildrenLazy(child));
                            var sortedChildren = SortTreeItemList(children, sortOrder);
                            child.AllChildren = new ObservableCollection<TreeItem>(sortedChildren);
                            child.IsLoaded = true;
                            // 应用父级过滤
                            child.ApplyFilter("");
                        }
                        catch
                        {
                            // A folder that can't be listed (e.g. access denied) is shown empty.
                            child.AllChildren = new ObservableCollection<TreeItem>();
                            child.ApplyFilter("");
                        }
                        finally
                        {
                            Mouse.OverrideCursor = null;
                        }
                    }
                };

                // 添加到 AllChildren，供 TreeView 显示
                result.Add(child);
            }

            return result;
        }

        /// <summary>
        /// Walks the whole subtree eagerly, recursing into every folder. File nodes keep their
        /// extension in Name. A failed file listing adds nothing for that folder. A failed folder
        /// listing keeps the files already added and skips its subfolders.
        /// </summary>
        private void LoadChildren(TreeItem node)
        {
            DirectoryInfo dirInfo;
            try
            {
                dirInfo = new DirectoryInfo(node.FullPath);
            }
            catch
            {
                return;
            }

            FileInfo[] files = Array.Empty<FileInfo>();
            try
            {
                files = dirInfo.GetFiles("*.pdf");
            }
            catch
            {
                return;
            }

            foreach (var file in files)
            {
                var childNode = new TreeItem()
                {
                    Name = file.Name,
                    FullPath = file.FullName,
                    LastWriteTime = file.LastWriteTime,
                };
                node.AllChildren.Add(childNode);
            }

            // 获取子文件夹
            DirectoryInfo[] dirs = Array.Empty<DirectoryInfo>();
            try
            {
                dirs = dirInfo.GetDirectories();
            }
            catch
            {
                return;
            }

            foreach (var dir in dirs)
            {

                var childNode = new TreeItem()
                {
                    Name = dir.Name,
                    FullPath = dir.FullName,
                    LastWriteTime = dir.LastWriteTime,
                };
                node.AllChildren.Add(childNode);
                LoadChildren(childNode);
            }
        }

        /// <summary>
        /// Splits each entry path on '/' and walks down from the root, reusing a child whose Name
        /// matches exactly or creating it. For "docs/a/b.pdf" this makes the nodes docs, a and
        /// b.pdf, with FullPath values zip|docs, zip|docs/a and zip|docs/a/b.pdf. Directory entries
        /// end in '/', and the empty last segment that gives is skipped. The archive is closed when
        /// the method returns.
        /// </summary>
        private void LoadZipChildren(TreeItem root, string zipPath)
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                foreach (var entry in archive.Entries)
                {
                    var parts = entry.FullName.Split('/');
                    var current = root;

                    foreach (var part in parts)
                    {
                        if (string.IsNullOrEmpty(part))
                            continue;

                        var child = current.AllChildren.FirstOrDefault(c => c.Name == part);
                        if (child == null)
                        {
                            child = new TreeItem()
                            {
                                Name = part,
                                // The path up to this part, so a folder made for a file's entry
                                // points at the folder.
                                FullPath = (current == root ? zipPath + "|" : current.FullPath + "/") + part
                            };
                            // The date comes from whichever entry created the node first. A folder
                            // created on a file's path therefore takes that file's time.
                            child.LastWriteTime = entry.LastWriteTime.LocalDateTime;
                            current.AllChildren.Add(child);
                        }

                        current = child;
                    }
                }
            }
        }
        #endregion
        /// <summary>
        /// Must start on the UI thread, because it changes FolderTreeItems before the first await.
        /// It returns the new root even when that root is not shown.
        /// </summary>
        public async Task<TreeItem> LoadFolderAsync(string folderPath)
        {
            // 清空当前显示
            FolderTreeItems.Clear();

            // 临时显示加载中
            var loadingItem = new TreeItem() { Name = "Loading...", IsDummy = true };
            FolderTreeItems.Add(loadingItem);

            // 后台加载真正的文件树
            var root = await Task.Run(() => LoadFolderTree(folderPath));

            // 回到 UI 线程替换
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Replaces the placeholder only if it is still the first item. If call A starts,
                // call B starts, and A finishes first, A sees B's placeholder and leaves it, so
                // the newer load wins.
                if (FolderTreeItems[0] == loadingItem)
                {
                    FolderTreeItems.Clear();
                    FolderTreeItems.Add(root);
                }
            });

            return root;
        }
        public ObservableCollection<TreeItem> FolderTreeItems { get; set; } = new ObservableCollection<TreeItem>();

        public enum SortMode
        {
            NameAsc,
            NameDesc,
            DateAsc,
            DateDesc
        }
        /// <summary>
        /// Public field with DateDesc (newest first) as the default. It is read only when nodes are
        /// loaded, so changing it does not re-sort nodes that are already built.
        /// </summary>
        public SortMode sortOrder = SortMode.DateDesc;
    }
    public class MoveFileParamConverter : System.Windows.Data.IMultiValueConverter
    {
        /// <summary>
        /// values[0] becomes the destination and values[1] the source. A value that is not a string
        /// becomes null, and fewer than two values throws.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return new MoveFileParam
            {
                DestinationFolder = values[0] as string,
                SourceFile = values[1] as string
            };
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    public class BoolToFontWeightConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed true gives Bold. False, null or any non-bool gives Normal.
            if (value is bool isDirectory && isDirectory)
                return FontWeights.Bold;
            else
                return FontWeights.Normal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
    public class InverseBoolConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Negates bools in both directions and passes every other value through unchanged.
            if (value is bool b) return !b;
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool b) return !b;
            return value;
        }
    }
    /// <summary>
    /// Holds the source and destination pair that MoveFileParamConverter builds from a
    /// multi-binding.
    /// </summary>
    public class MoveFileParam
    {
        public string SourceFile { get; set; }
        public string DestinationFolder { get; set; }
    }
}
