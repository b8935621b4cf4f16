using System;
using System.Windows;
using System.Windows.Controls;

namespace PDFNET.Controls
{
    /// <summary>
    /// 左側のフォルダツリー（お気に入りフォルダの選択つき）。DataContext は mainViewModel。
    /// PDF を選ぶと PathSelected、.pdfnet だけのファイルを選ぶか「PDFNETを編集」で EditPdfNetRequested。
    /// </summary>
    public partial class UserControl_TreeView : UserControl
    {
        public event Action<TreeItem>? PathSelected;
        public event Action<TreeItem>? EditPdfNetRequested;

        public IInputElement TreeViewControl => folderViewTree;

        public UserControl_TreeView()
        {
            InitializeComponent();
        }

        private void folderViewTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (e.NewValue is not TreeItem item) return;
            if (item.HasPdf)
            {
                PathSelected?.Invoke(item);
            }
            else if (item.HasPdfNet)
            {
                EditPdfNetRequested?.Invoke(item);
            }
        }

        private void EditPdfNet_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is TreeItem item && item.HasPdfNet)
            {
                EditPdfNetRequested?.Invoke(item);
            }
        }

        /// <summary>
        /// 選択を外して、同じ項目をもう一度選べるようにする。
        /// </summary>
        public void SelectClear()
        {
            ClearSelection(folderViewTree);
        }

        private static bool ClearSelection(ItemsControl parent)
        {
            foreach (var item in parent.Items)
            {
                if (parent.ItemContainerGenerator.ContainerFromItem(item) is not TreeViewItem tvi) continue;
                if (tvi.IsSelected)
                {
                    tvi.IsSelected = false;
                    return true;
                }
                if (ClearSelection(tvi)) return true;
            }
            return false;
        }
    }
}
