/*
 * Holds data types and shared state for the main window and its view models. SearchHit is one
 * search result whose Type decides which fields apply and how ToString labels it. StartResponse
 * carries a success flag and an optional operation location. ViewModelBase gives view models a
 * SetProperty helper that changes a backing field and raises PropertyChanged only when the value
 * actually differs.
 */
using System;
using System.IO;
using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Forms;
using System.Windows.Shell;
using PdfiumViewer;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Window = System.Windows.Window;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using DataTable = System.Data.DataTable;
using Size = System.Windows.Size;
using Rectangle = System.Windows.Shapes.Rectangle;
using Image = System.Windows.Controls.Image;
using Point = System.Windows.Point;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBoxImage = System.Windows.MessageBoxImage;
using Color = System.Windows.Media.Color;
using DragDropEffects = System.Windows.DragDropEffects;
using DragEventArgs = System.Windows.DragEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using TextBox = System.Windows.Controls.TextBox;
using MediaPoint = System.Windows.Point;
using RtfPoint = System.Windows.Point;
using Path = System.IO.Path;
using Clipboard = System.Windows.Clipboard;
using ClipboardFormat = System.Windows.DataFormats;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using PDFNET.Controls;


namespace PDFNET
{
    public partial class MainWindow : Window

    {

        #region HANDWRITING

        #region FIELDS


        /// <summary>
        /// Fields apply by Type: PageNumber, Rect and Text describe PDF text hits, while Node
        /// points back to a tree item.
        /// </summary>
        public class SearchHit
        {
            public HitType Type { get; set; } = HitType.PdfText;
            public string FilePath { get; set; }
            public TreeItem? Node { get; set; } = null; // TextBox 원본 선택 시 Node 참조용

            // PDF 텍스트 히트 전용
            public int PageNumber { get; set; }     // 1-base
            /// <summary>
            /// ToString never reads the rectangle, so it matters only to code placing the hit on a
            /// page.
            /// </summary>
            public PdfRectangle Rect { get; set; }
            public string Text { get; set; }

            public override string ToString()
            {
                // PageNumber 3 with Text "total" shows "P3: total". A FileName hit shows "[File] "
                // plus Text. Separator and anything else show Text alone, which may be null.
                return Type switch
                {
                    HitType.PdfText => $"P{PageNumber}: {Text}",
                    HitType.FileName => $"[File] {Text}",
                    _ => Text
                };
            }
        }

        public enum HitType
        {
            PdfText,
            FileName,
            Separator
        }

        /// <summary>
        /// Static and not readonly, so every window shares one value and any change reaches all of
        /// them.
        /// </summary>
        private static double defaultLineSpacing = 1.2;

        #endregion

        #endregion


        #region Client/Invoice

        #region HISTORY CACHE


        /// <summary>
        /// The lowercase names match JSON keys of the same spelling under System.Text.Json's
        /// default case-sensitive settings.
        /// </summary>
        public class StartResponse
        {
            public bool success
            { get; set; }

            public string? operationLocation
            { get; set; } = null;
        }

        #endregion



        #endregion
    }

    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The field is assigned before the event fires, so handlers read the new value. Equal
        /// values, including two nulls, return false and raise nothing.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value,
                [CallerMemberName] string? propertyName = null)
        {
            if (Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        /// <summary>
        /// With no subscribers the null-conditional call does nothing.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }


}
