/*
 * Plain holder of seven text fields for a PDF header, each starting as an empty string, never
 * null.
 */
namespace PDFNET;

public class PdfHeaderInfo
{
    public string PageNumber { get; set; } = "";
    public string PCName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Date { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Destination { get; set; } = "";
    public string Purpose { get; set; } = "";
}
