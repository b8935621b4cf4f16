/*
 * Window whose code only loads its XAML layout.
 */
using System.Windows;

namespace PDFNET
{
    /// <summary>
    /// LoadingWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class LoadingWindow : Window
    {
        public LoadingWindow()
        {
            InitializeComponent();
        }
    }
}
