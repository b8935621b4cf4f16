// Stand-in written for this project: the part of PdfiumViewer that the WPF program calls (it only counts the
// pages of a possibly password-protected PDF). No package registry serves PdfiumViewer, so this hands the
// work on to PdfPig.
using UglyToad.PdfPig;

namespace PdfiumViewer
{
    /// <summary>
    /// An opened PDF document.
    /// </summary>
    public class PdfDocument : IDisposable
    {
        private readonly UglyToad.PdfPig.PdfDocument _document;

        private PdfDocument(UglyToad.PdfPig.PdfDocument document)
        {
            _document = document;
        }

        /// <summary>
        /// Opens a PDF from a stream. Throws when the document is encrypted and the password is wrong or missing,
        /// or when the data is not a readable PDF.
        /// </summary>
        public static PdfDocument Load(Stream stream, string password)
        {
            return new PdfDocument(UglyToad.PdfPig.PdfDocument.Open(stream, new ParsingOptions { Password = password ?? "" }));
        }

        public int PageCount => _document.NumberOfPages;

        public void Dispose()
        {
            _document.Dispose();
        }
    }
}
