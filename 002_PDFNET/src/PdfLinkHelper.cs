using System;
using System.IO;

namespace PDFNET
{
    public static class PdfLinkHelper
    {
        /// <summary>
        /// Order matters: a bare integer becomes "Page" before any URI or path check, so "12" is
        /// never a file.
        /// </summary>
        public static string DetectLinkType(string input)
        {
            input = input.Trim();

            // Check if it's a page number
            if (int.TryParse(input, out int pageIndex))
                return "Page";

            // Check if it's a URL
            if (Uri.TryCreate(input, UriKind.Absolute, out Uri? uri))
            {
                // Only http and https count as web addresses; other absolute schemes fall through
                // to the path checks.
                if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    return "URI";
                if (uri.Scheme == Uri.UriSchemeFile)
                    return "File";
            }

            // Check for UNC path
            if (input.StartsWith(@"\\"))
                return "File";

            // Check for local file path using Path.IsPathRooted
            if (Path.IsPathRooted(input))
                return "File";

            return "Unknown";
        }
    }
}
