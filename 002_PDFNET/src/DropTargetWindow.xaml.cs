/*
 * Gives a small window that accepts files dragged from the shell and passes their paths to
 * FilesDropped subscribers. The drag-over handler offers a copy only when the data holds a file
 * list, and the drop handler raises the event only for a non-empty list.
 */
using System;
using System.Windows;

namespace PDFNET
{
    /// <summary>
    /// メイン画面が最小化されている間に出す小さなドロップ先。落とされたファイルを FilesDropped で渡す。
    /// </summary>
    public partial class DropTargetWindow : Window
    {
        public event Action<string[]>? FilesDropped;

        public DropTargetWindow()
        {
            InitializeComponent();
        }

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            // Marking the event handled keeps the effect chosen above from being changed further
            // along the route.
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
            {
                FilesDropped?.Invoke(files);
            }
        }
    }
}
