/*
 * Temp locations: a "pdfnet" folder under the system temp path with the edit PDF inside it, and a
 * separate "pdfnet_stamps" folder.
 */
using System.IO;
namespace PDFNET
{
    public static class AppPaths
    {
        public static readonly string tempDir = Path.Combine(Path.GetTempPath(), "pdfnet");
        public static readonly string tempStampPath = Path.Combine(Path.GetTempPath(), "pdfnet_stamps");
        public static string tempPdfPath = Path.Combine(tempDir, "edit_temp.pdf");
    }
}
