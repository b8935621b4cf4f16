/*
 * Models one node of a file-browser tree. Each node holds its path, its children and some display
 * flags, and raises PropertyChanged so bound views update. AllChildren is the full child list;
 * VisibleChildren is the filtered list that ApplyFilter rebuilds, descending into folders. Setting
 * IsExpanded to true on a real node fires OnExpanded, which the loader uses to fill a folder the
 * first time it opens. The pdfnet region records whether a .pdf and a .pdfnet share the node's
 * base name, and NodeColor picks a brush from those flags.
 */
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using PdfiumViewer;
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;
using System.Windows.Controls;

namespace PDFNET
{
    public class TreeItem : INotifyPropertyChanged
    {
        public TreeItem Parent { get; set; }
        public string Name { get; set; }
        public string FullPath { get; set; }
        public DateTime LastWriteTime { get; set; }
        public ObservableCollection<TreeItem> AllChildren { get; set; } = new();
        public ObservableCollection<TreeItem> VisibleChildren { get; set; } = new();

        public bool IsDummy { get; set; }

        /// <summary>
        /// Checks the file system on every read, so it is true only while FullPath names an
        /// existing directory. A null FullPath, as on placeholder nodes, reads as false, and so do
        /// archive paths built with '|'.
        /// </summary>
        public bool IsFolder => Directory.Exists(FullPath);
        public bool IsFile => !IsFolder && !IsDummy;

        private bool _isHighlighted;
        public bool IsHighlighted
        {
            get => _isHighlighted;
            set
            {
                _isHighlighted = value;
                OnPropertyChanged(nameof(IsHighlighted));
            }
        }

        private bool _isCurrent;

        public bool IsCurrent
        {
            get => _isCurrent;
            set
            {
                // Assigning the value it already has raises no event.
                if (_isCurrent != value)
                {
                    _isCurrent = value;
                    OnPropertyChanged(nameof(IsCurrent));
                }
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool _isExpanded;
        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Only a real change counts, so setting true twice fires OnExpanded once.
                if (_isExpanded != value)
                {
                    _isExpanded = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));

                    // 👇 触发懒加载时只用 OnExpanded，别再 Raise PropertyChanged
                    if (_isExpanded && !IsDummy)
                    {
                        // Collapsing never fires this, but each later re-expand does, which is why
                        // handlers check IsLoaded before loading.
                        OnExpanded?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Set to true once a folder's real children have replaced its placeholder, so its expand
        /// handler does nothing after that.
        /// </summary>
        public bool IsLoaded { get; set; }

        public event EventHandler OnExpanded;

        /// <summary>
        /// Rebuilds VisibleChildren in place, so anything bound to that collection sees the new
        /// list. Folders are always kept and filtered recursively. Files are kept when their Name
        /// contains the keyword, ignoring case. For example, "rep" keeps "Q1 Report" but drops
        /// "draft". An empty keyword keeps everything, including a "Loading..." placeholder.
        /// </summary>
        public void ApplyFilter(string keyword = "")
        {
            VisibleChildren.Clear();
            foreach (var child in AllChildren)
            {
                // 文件夹：先保留，稍后在外部判断是否有匹配文件
                if (child.IsFolder)
                {
                    VisibleChildren.Add(child);
                    child.ApplyFilter(keyword);
                }
                else
                {
                    // 文件：只在匹配关键词时加入
                    if (string.IsNullOrEmpty(keyword) || child.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    {
                        VisibleChildren.Add(child);
                    }
                }
            }
        }
        #region pdfnet
        public bool HasPdf { get; set; } = false;
        public bool HasPdfNet { get; set; } = false;
        public bool HasBoth => HasPdf && HasPdfNet;
        public string PdfPath { get; set; }
        public string PdfNetPath { get; set; }
        /// <summary>
        /// Returns a new brush on each read. A node with both files gets RGB(51,102,170), a
        /// .pdfnet-only node gets blue, and everything else gets black, including folders and
        /// .pdf-only nodes.
        /// </summary>
        public Brush NodeColor
        {
            get
            {
                if (HasPdf && HasPdfNet) return new SolidColorBrush(Color.FromRgb(51, 102, 170)); // 深蓝
                if (HasPdfNet) return Brushes.Blue;
                return Brushes.Black;
            }
        }
        #endregion
    }
}
