/*
 * Holds a list of favorite directories and the currently selected one.
 */
namespace PDFNET
{
    public class FavoriteDirectoryState
    {
        public System.Collections.Generic.List<string> FavoriteDirectories { get; set; }
        public string SelectedDirectory { get; set; }
    }
}
