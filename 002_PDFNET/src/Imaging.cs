/*
 * Loads a stamp image into a frozen WPF ImageSource. Windows metafiles (.emf/.wmf) are first drawn
 * into a bitmap with System.Drawing and re-encoded as PNG in memory. Every other extension is
 * handed to the WPF decoder by its full path.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PDFNET
{
    public static class Imaging
    {
        /// <summary>
        /// スタンプ画像を読み込む (png/jpg/bmp/gif、emf/wmf は System.Drawing でビットマップにする)。
        /// ファイルはロックしない。読めない場合は null。
        /// </summary>
        public static ImageSource? LoadStampImage(string path)
        {
            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes everything during EndInit, so the source file or stream is not
                // read again later.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".emf" || ext == ".wmf")
                {
                    using var metafile = new System.Drawing.Imaging.Metafile(path);
                    // The metafile is drawn at its own pixel width and height, so the bitmap keeps
                    // the metafile's size.
                    using var bmp = new System.Drawing.Bitmap(metafile.Width, metafile.Height);
                    using (var g = System.Drawing.Graphics.FromImage(bmp))
                    {
                        g.DrawImage(metafile, 0, 0, metafile.Width, metafile.Height);
                    }
                    var ms = new MemoryStream();
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    // The stream is rewound after writing; otherwise the decoder would start at
                    // its end and find no data.
                    ms.Position = 0;
                    bitmap.StreamSource = ms;
                }
                else
                {
                    bitmap.UriSource = new Uri(Path.GetFullPath(path));
                }
                bitmap.EndInit();
                // Freeze makes the image read-only, so it can be shared across threads.
                bitmap.Freeze();
                return bitmap;
            }
            catch (Exception)
            {
                // Any failure, such as a missing file, a bad format or a decode error, becomes
                // null for the caller.
                return null;
            }
        }
    }
}
