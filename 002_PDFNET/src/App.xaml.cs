/*
 * Creates the main window hidden and passes it the first command-line argument as the file to
 * open; with no argument the window is minimized instead, and then it is shown.
 */
using System.Windows;

namespace PDFNET
{
    /// <summary>
    /// App.xaml の相互作用ロジック
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            MainWindow main = new MainWindow();
            main.Visibility = Visibility.Hidden;
            if (e.Args.Length > 0)
            {
                main.startupFile = e.Args[0];
            }
            else
            {
                main.WindowState = WindowState.Minimized; // ← ここが重要
            }
            main.Show();
        }
    }

}
