using ClosedXML;
using ClosedXML.Excel;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json.Linq;
using PdfiumViewer;
using QRCoder;
using SkiaSharp;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq.Expressions;
using System.Net.Http;
using System.Printing;
using System.Security.Cryptography;
using System.Security.Policy;
using System.Security.RightsManagement;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Unicode;
using System.Web;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Xps;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Graphics.Operations.TextPositioning;
using UglyToad.PdfPig.Rendering.Skia;
using UglyToad.PdfPig.Writer;
using Color = System.Windows.Media.Color;
using Graphics = System.Drawing.Graphics;
using Image = System.Windows.Controls.Image;
using Matrix = System.Windows.Media.Matrix;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using ws = System.Windows;


namespace PDFNET
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {

    }
}
