/*
 * Turns OCR result JSON (an analyzeResult object with pages, words, lines and a content string)
 * into rows of a text-placement data table. Each row carries a centre position and size as
 * fractions of the page image, a rotation, a font size snapped to a standard value, packed ARGB
 * colours and a unique field name. Three loaders work at word, line and whole-content granularity,
 * and each first reads the page image's pixel size through getPDFpixelsize. The word and line
 * loaders share NormalizeAngle, which snaps OCR angles to quarter turns, and SnapFontSize; the
 * nested geometry utility rotates OCR polygons about the image centre to classify direction and
 * estimate point sizes. The Detect methods inspect only the first page, and since OcrService holds
 * no fields, every call parses its JSON afresh and calls may come in any order.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PDFNET
{

    public class OcrService
    {
        /// <summary>
        /// Coarse direction of a line's top edge once the page angle is undone; each value covers a
        /// 90-degree band of that edge's angle.
        /// </summary>
        public enum TextOrientation
        {
            Upright,
            UpsideDown,
            RotatedLeft,
            RotatedRight
        }

        /// <summary>
        /// Every method here reads the first eight values of a polygon as four x,y corners in
        /// y-down image pixels and may rotate them about the image centre before measuring.
        /// </summary>
        public static class OcrGeometryUtil
        {
            /// <summary>
            /// Undoes the page angle, then measures the edge from the first corner to the second;
            /// because y grows downward, a positive angle means the edge turns clockwise from
            /// horizontal.
            /// </summary>
            public static TextOrientation GetOrientationFromPolygon(IReadOnlyList<double> polygon, double pageAngle, int sourceWidthPx, int sourceHeightPx)
            {
                var rotated = RotatePolygon(polygon, -pageAngle, sourceWidthPx, sourceHeightPx);

                var p0 = (x: rotated[0], y: rotated[1]); // 左上
                var p1 = (x: rotated[2], y: rotated[3]); // 右上

                // 横方向ベクトル
                double dx = p1.x - p0.x;

                // 水平方向角度（右回り基準）
                double deg = Math.Atan2(p1.y - p0.y, dx) * 180.0 / Math.PI;

                // -180～180度に正規化
                deg = NormalizeAngle180(deg);

                // Example: corners (0,0) and (0,10) give Atan2(10,0) = 90 degrees, so
                // RotatedRight; (10,0) followed by (0,0) gives 180 and falls through to
                // UpsideDown.
                if (deg > -45 && deg <= 45)
                    return TextOrientation.Upright;

                // An edge at +45..+135 degrees is RotatedRight; everything past ±135 is UpsideDown.
                if (deg > 45 && deg <= 135)
                    return TextOrientation.RotatedRight;

                // Exactly -45 fails the Upright test and lands here, while exactly +45 stays
                // Upright, so each boundary belongs to one band.
                if (deg <= -45 && deg > -135)
                    return TextOrientation.RotatedLeft;

                return TextOrientation.UpsideDown;
            }

            /// <summary>
            /// Brings an angle into the half-open range (-180, 180], so -180 becomes 180 and 200
            /// becomes -160.
            /// </summary>
            private static double NormalizeAngle180(double angleDeg)
            {
                while (angleDeg <= -180) angleDeg += 360;
                while (angleDeg > 180) angleDeg -= 360;
                return angleDeg;
            }

            // polygon: Azure OCR の polygon 配列（ピクセル座標, 左上→右上→右下→左下）
            // pageAngle: Azure JSON に出てくる angle (度単位、時計回りが正)
            // sourceWidthPx, sourceHeightPx: OCR に使った画像の幅と高さ
            public static bool IsVerticalWriting(
                IReadOnlyList<double> polygon,
                double pageAngle,
                int sourceWidthPx,
                int sourceHeightPx,
                double thresholdDeg = 45.0)
            {
                // ① ページ角度だけ戻して「文字線の向き」を水平基準にする
                IReadOnlyList<double> rotatedPolygon =
                    RotatePolygon(polygon, -pageAngle, sourceWidthPx, sourceHeightPx);

                // ② 左上 (x0, y0), 右上 (x1, y1)
                var p0 = (x: rotatedPolygon[0], y: rotatedPolygon[1]);
                var p1 = (x: rotatedPolygon[2], y: rotatedPolygon[3]);

                // ③ 横方向ベクトルの角度（水平基準）
                double dx = p1.x - p0.x;
                // With the default threshold of 45, an edge at 90 degrees gives true, one at 170
                // (horizontal text upside down) gives false, and exactly ±45 fits neither strict
                // band and also gives false.
                double deg = Math.Atan2(p1.y - p0.y, dx) * 180.0 / Math.PI;

                // -180 ～ 180 に正規化
                deg = NormalizeAngle180(deg);

                // ✔ 横書きの場合：ほぼ水平（-thresholdDeg ～ thresholdDeg）
                if (deg > -thresholdDeg && deg < thresholdDeg)
                    return false; // 横書き

                // ✔ 縦書きの場合：
                //   横方向線が水平から大きくずれる
                //   （±90度付近が典型）
                return Math.Abs(deg) > thresholdDeg && Math.Abs(deg) < 180 - thresholdDeg;
            }

            /// <summary>
            /// Takes the shortest polygon edge as the text height and converts image pixels to
            /// points through the ratio of page width in points to image width in pixels.
            /// </summary>
            public static double EstimateFontSizePt(
             double[] polygon,
             double pageAngle,
             double pageWidthPt,
             double pageHeightPt,
             int imgWidthPx,
             int imgHeightPx)
            {

                // Rotation about a point preserves lengths, so the edge lengths, and hence the
                // result, do not depend on pageAngle.
                var rotatedPolygon = RotatePolygon(polygon, -pageAngle, imgWidthPx, imgHeightPx);
                var p0 = (x: rotatedPolygon[0], y: rotatedPolygon[1]);
                var p1 = (x: rotatedPolygon[2], y: rotatedPolygon[3]);
                var p2 = (x: rotatedPolygon[4], y: rotatedPolygon[5]);
                var p3 = (x: rotatedPolygon[6], y: rotatedPolygon[7]);

                double w1 = Distance(p0, p1);
                double w2 = Distance(p1, p2);
                double w3 = Distance(p2, p3);
                double w4 = Distance(p3, p0);

                // Taking the shortest edge works for both directions: a 300x40 box and a 40x300
                // box both yield 40.
                double heightPx = Math.Min(w1, Math.Min(w2, Math.Min(w3, w4)));

                // ptPerPxX holds millimetres per image pixel; the return converts back through
                // 72/25.4, so the result equals heightPx * pageWidthPt / imgWidthPx * 0.8.
                // Example: 40 px on a 1240-pixel image of a 595-point page gives 40 * 595 / 1240 *
                // 0.8 ≈ 15.35 pt.
                double ptPerPxX = pageWidthPt * 25.4 / 72.0 / imgWidthPx;
                return heightPx * ptPerPxX * 72 / 25.4 * 0.8; // 経験的補正

            }

            /// <summary>
            /// Applies the standard rotation matrix about the image centre; in y-down coordinates a
            /// positive angle turns points clockwise on screen. The polygon needs at least eight
            /// values, and any beyond the eighth are ignored.
            /// </summary>
            public static IReadOnlyList<double> RotatePolygon(
                        IReadOnlyList<double> polygon,
                         double angleDeg,
                         int sourceWidthPx,
                         int sourceHeightPx)
            {
                // Azure OCR の angle は「+で時計回り」と仮定
                double rad = angleDeg * Math.PI / 180.0;

                double cx = sourceWidthPx / 2.0;
                double cy = sourceHeightPx / 2.0;

                var result = new double[8];

                for (int i = 0; i < 4; i++)
                {
                    double x = polygon[i * 2 + 0];
                    double y = polygon[i * 2 + 1];

                    // 回転中心を原点に移動
                    double dx = x - cx;
                    double dy = y - cy;

                    // 回転（画像座標系なので符号は逆になる）
                    double x2 = dx * Math.Cos(rad) - dy * Math.Sin(rad);
                    // Example: centre (50,50), angle 90, point (60,50): dx=10, dy=0 gives x2=0,
                    // y2=10, i.e. (50,60), a quarter turn from right of centre to below it.
                    double y2 = dx * Math.Sin(rad) + dy * Math.Cos(rad);

                    result[i * 2 + 0] = x2 + cx;
                    result[i * 2 + 1] = y2 + cy;
                }

                return result;
            }

            private static double Distance((double x, double y) a, (double x, double y) b)
            {
                var dx = a.x - b.x;
                var dy = a.y - b.y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }

        /// <summary>
        /// 任意角度対応
        /// </summary>
        /// <param name="angle"></param>
        /// <returns></returns>
        private int NormalizeAngle(double angle)
        {
            // Rounds to the nearest multiple of 90 and folds into 0..270: 87.3 gives 90, -3 gives
            // 0, -88 gives -90 + 360 = 270. Math.Round rounds halves to even, so 45 gives 0 and
            // 135 gives 180; angles under -405 come out negative.
            return ((int)(Math.Round(angle / 90.0) * 90) + 360) % 360;
        }

        /// <summary>
        /// Judges writing direction from reading order: words sorted by SpanOffset are walked
        /// pairwise and the total horizontal and vertical travel between consecutive word positions
        /// is compared.
        /// </summary>
        private bool DetectVerticalByFlow(List<WordInfo> words, int angle)
        {
            var ordered = words.OrderBy(w => w.SpanOffset).ToList();

            double dxSum = 0;
            double dySum = 0;

            for (int i = 1; i < ordered.Count; i++)
            {
                var p = ordered[i - 1];
                var c = ordered[i];

                double dx = c.X - p.X;
                double dy = c.Y - p.Y;

                dxSum += Math.Abs(dx);
                dySum += Math.Abs(dy);
            }

            // With fewer than two words both sums are 0 and this is false. Example: words at
            // (100,50), (100,90), (102,130) give dxSum 2 and dySum 80, so true.
            bool vertical = dySum > dxSum;

            // 90度・270度は軸反転
            if (angle == 90 || angle == 270)
            {
                // At a quarter-turn page angle the verdict is inverted, which also turns the
                // fewer-than-two-words case into true.
                vertical = !vertical;
            }

            return vertical;
        }

        /// <summary>
        /// フォントサイズを標準フォントサイズにスナップ
        /// </summary>
        /// <param name="fontSize"></param>
        /// <returns></returns>
        private double SnapFontSize(double fontSize)
        {
            // Returns the closest entry; OrderBy is stable, so on a tie the earlier, smaller size
            // wins: 32 is equally far from 28 and 36 and gives 28, and 10.25 gives 10.
            double[] standardSizes =
            {
        8, 9, 10,
        10.5, 11, 12,
        14,
        16, 18, 20, 22,
        24, 26, 28, 36, 48,
        72, 96, 144, 192, 288
    };

            // Anything under 9 becomes 8 before the search, so 8.6, though nearer 9, yields 8.
            if (fontSize < 9) fontSize = 8;

            // もっとも近い標準サイズを返す
            return standardSizes
                .OrderBy(fs => Math.Abs(fs - fontSize))
                .First();
        }

        /// <summary>
        /// テキスト内のWordレベル分析精度を持たせたOCR展開
        /// </summary>
        /// <param name="json"></param>
        /// <param name="pageInfo"></param>
        /// <param name="isPortrait"></param>
        /// <param name="isHorizontal"></param>
        /// <param name="rotateByUser"></param>
        /// <param name="foreBrush"></param>
        /// <param name="backBrush"></param>
        /// <returns></returns>
        public DataSet1.DataTableTextPlacementDataTable LoadOcrJson_Words(string json, PageRawInfo pageInfo, bool isPortrait, bool isHorizontal, int rotateByUser, Brush foreBrush, Brush backBrush)
        {
            // Builds one row per content line that contains at least one word start, positioning
            // it from the line's word boxes and sizing text from the average estimate over its
            // words.
            var tbl = new DataSet1.DataTableTextPlacementDataTable();

            // All fractions below divide by the page image's pixel size, which is (0, 0) when
            // there is no image path.
            int SourceWidth = 150, SourceHeight = 150;
            (SourceWidth, SourceHeight) = getPDFpixelsize(pageInfo);

            var jo = JObject.Parse(json);

            // Splitting on '\n' drops one character per line boundary, which the offset walk adds
            // back; a missing content gives one empty line and so no rows.
            var content = (jo["analyzeResult"]["content"]?.ToString() ?? "").Split('\n');

            var pages = jo["analyzeResult"]["pages"];
            // Only the first page's angle is used, for lines on every page, and only to feed the
            // font-size estimate.
            int pageAngle = NormalizeAngle((double)pages[0]["angle"]); // OCRページ角度

            var allWords = new List<WordInfo>();

            // ページ番号付きで Word を追加
            foreach (var page in pages)
            {
                int pageNo = (int)page["pageNumber"];
                var words = page["words"];
                if (words is null) continue;

                foreach (var w in words)
                {
                    var word = new WordInfo(w);
                    word.PageNumber = pageNo;
                    allWords.Add(word);
                }
            }

            // Keys words by character offset into content so the line walk can find a word
            // starting at a given position; ToDictionary throws if two words share an offset.
            var wordDict = allWords.ToDictionary(
                w => w.SpanOffset,
                w => w
            );

            // --- content の TextElement ごとに走査 ---
            int offset = 0;

            foreach (var line in content)
            {
                var lineWords = new List<WordInfo>();
                int lp = 1;

                // Walks by text elements, so a surrogate pair or combining sequence is one
                // position, while offset advances by the element's UTF-16 length and stays a
                // string index into content.
                var enumerator = StringInfo.GetTextElementEnumerator(line);
                while (enumerator.MoveNext())
                {
                    var textElement = enumerator.GetTextElement();

                    // A word joins only when its offset equals the start of a text element in this
                    // line; the row's page becomes that of the last matched word, defaulting to 1.
                    if (wordDict.TryGetValue(offset, out var word))
                    {
                        lineWords.Add(word);
                        lp = word.PageNumber;
                    }

                    offset += textElement.Length;
                }
                // Restores the '\n' removed by Split so offset reaches the next line's start;
                // lines "ab" and "cd" start at offsets 0 and 3.
                offset += 1;

                if (lineWords.Count == 0) continue;

                var lw = new LineInfo(lineWords);

                // ① まず横書き扱い
                double cx = lw.CenterX / SourceWidth;
                double cy = lw.CenterY / SourceHeight;
                double widthFraction = lw.Width / SourceWidth;
                double heightFraction = lw.Height / SourceHeight;

                // isPortrait, not which image dimension is larger, picks the divisors: portrait
                // divides x by the shorter side and y by the longer, landscape the reverse.
                // Example: portrait on 1240x1754, centre (620, 877) gives (0.5, 0.5).
                int Min_SourceBase = Math.Min(SourceWidth, SourceHeight);
                int Max_SourceBase = Math.Max(SourceWidth, SourceHeight);


                if (isPortrait == true)
                {
                    cx = (lw.CenterX / Min_SourceBase);
                    cy = (lw.CenterY / Max_SourceBase);
                    widthFraction = (lw.Width / Min_SourceBase);
                    heightFraction = (lw.Height / Max_SourceBase);
                }
                else
                {
                    cx = (lw.CenterX / Max_SourceBase);
                    cy = (lw.CenterY / Min_SourceBase);
                    widthFraction = (lw.Width / Max_SourceBase);
                    heightFraction = (lw.Height / Min_SourceBase);
                }

                double shortSide = Math.Min(lw.Width, lw.Height);
                int textAngle = 0;

                // ★ 文字列の向きで「width / height」が逆転していたら縦方向と判断
                // 強制的に90度回転にする
                if (shortSide != lw.Height)
                {
                    // A box taller than wide is treated as vertical: it gets 90 degrees, the new x
                    // is 1 minus the old y fraction, the new y is the old x fraction, and width
                    // and height swap. Example: portrait on 1000x2000, centre (200, 500) gives cx
                    // 0.75, cy 0.2; a square box stays horizontal.
                    textAngle = 90;

                    if (isPortrait == true)
                    {
                        cx = (1 - (lw.CenterY / Max_SourceBase));
                        cy = (lw.CenterX / Min_SourceBase);
                        widthFraction = (lw.Height / Max_SourceBase);
                        heightFraction = (lw.Width / Min_SourceBase);
                    }
                    else
                    {
                        cx = (1 - (lw.CenterY / Min_SourceBase));
                        cy = (lw.CenterX / Max_SourceBase);
                        widthFraction = (lw.Height / Min_SourceBase);
                        heightFraction = (lw.Width / Max_SourceBase);
                    }

                }

                // The page angle is used only here, and since the estimate ignores rotation it
                // does not change the size.
                double totalAngle = (pageAngle + rotateByUser + textAngle) % 360;

                // フォントサイズ
                var fs = lw.Words.Average(w =>
                 OcrGeometryUtil.EstimateFontSizePt(
                  w.Polygon,
                     totalAngle,
                    pageInfo.WidthPt,  // PDF幅
                    pageInfo.HeightPt,  // PDF高さ
                    SourceWidth,      // 画像幅
                     SourceHeight));    // 画像高さ

                fs = SnapFontSize(fs);

                int textStyle = 0; // 縦書き検知　０にしてみた

                string fieldName = "hidetext_ocr_";

                int i = 1;
                // Finds the first unused name by scanning all rows so far: the first row gets
                // "hidetext_ocr_", later ones "hidetext_ocr__1", "hidetext_ocr__2" and so on, the
                // counter restarting at 1 for each row.
                while (tbl.AsEnumerable().Any(r => r.Field<string>("FieldName") == fieldName))
                {
                    fieldName = $"{"hidetext_ocr_"}_{i}";
                    i++;
                }

                // Packs ARGB with alpha in the top byte; both brushes must be SolidColorBrush or
                // the cast throws. Opaque red (255,255,0,0) gives 0xFFFF0000, which is -65536 as
                // an int.
                int colorARGB = (((SolidColorBrush)foreBrush).Color.A << 24) |
                                (((SolidColorBrush)foreBrush).Color.R << 16) |
                                (((SolidColorBrush)foreBrush).Color.G << 8) |
                                (((SolidColorBrush)foreBrush).Color.B);
                int backColorARGB = (((SolidColorBrush)backBrush).Color.A << 24) |
                                (((SolidColorBrush)backBrush).Color.R << 16) |
                                (((SolidColorBrush)backBrush).Color.G << 8) |
                                (((SolidColorBrush)backBrush).Color.B);

                var row = tbl.NewRow();
                row["Font"] = "Meiryo";
                row["Size"] = fs;
                row["ColorARGB"] = colorARGB;
                row["BackColorARGB"] = backColorARGB;
                row["Text"] = lw.Text;
                row["Top"] = cy;
                row["Left"] = cx;
                row["Style"] = textStyle;
                row["Page"] = lp;
                row["URL"] = null;
                row["ID"] = fieldName;
                row["Width"] = widthFraction;
                row["Height"] = heightFraction;
                // Stored rotation is the user rotation plus the vertical-text quarter turn, modulo
                // 360; the OCR page angle is left out.
                row["Rotation"] = ((rotateByUser + textAngle) % 360);
                // Every row from this loader gets the same z-order.
                row["zindex"] = 1;
                row["FieldName"] = fieldName;
                tbl.Rows.Add(row);
            }

            return tbl;
        }

        /// <summary>
        /// テキスト内のLine分析精度を持たせたOCR展開
        /// </summary>
        /// <param name="json"></param>
        /// <param name="pageInfo"></param>
        /// <param name="isPortrait"></param>
        /// <param name="isHorizontal"></param>
        /// <param name="rotateByUser"></param>
        /// <param name="foreBrush"></param>
        /// <param name="backBrush"></param>
        /// <returns></returns>
        public DataSet1.DataTableTextPlacementDataTable LoadOcrJson_LINE(string json, PageRawInfo pageInfo, bool isPortrait, bool isHorizontal, int rotateByUser, Brush foreBrush, Brush backBrush)
        {
            // Builds one row per OCR line object on every page, sizing from each line's polygon
            // rather than its words.
            var tbl = new DataSet1.DataTableTextPlacementDataTable();

            int SourceWidth = 150, SourceHeight = 150;

            double pdfWidth = 0;
            double pdfHeight = 0;

            (SourceWidth, SourceHeight) = getPDFpixelsize(pageInfo);
            // These start as the image pixel size and are exchanged when the page rotation is an
            // odd multiple of 90; only pdfHeight is read later, in the font-size step.
            pdfWidth = SourceWidth;
            pdfHeight = SourceHeight;

            // 回転を考慮する　縦横のPDF側のサイズを逆転させる
            if (pageInfo.Rotation % 180 != 0)
            {
                var ot = pdfHeight;
                pdfHeight = pdfWidth;
                pdfWidth = ot;
            }

            var jo = JObject.Parse(json);
            var pages = jo["analyzeResult"]["pages"];

            foreach (var page in pages)
            {
                int page_index = (int)page["pageNumber"];
                int line_index = 0;
                // Unlike the word loader, the angle is taken per page.
                int angle = NormalizeAngle((double)page["angle"]);
                var lines = page["lines"];

                foreach (var lineObj in lines)
                {
                    string lineText = lineObj["content"].ToString();
                    // The polygon is reduced to its axis-aligned bounding box, so a tilted line's
                    // box grows to enclose all four corners.
                    double[] polygon = lineObj["polygon"].Select(v => (double)v).ToArray();

                    // polygon: [x0,y0, x1,y1, x2,y2, x3,y3]
                    double[] xs = { polygon[0], polygon[2], polygon[4], polygon[6] };
                    double[] ys = { polygon[1], polygon[3], polygon[5], polygon[7] };

                    double xMin = xs.Min(), xMax = xs.Max();
                    double yMin = ys.Min(), yMax = ys.Max();

                    // ピクセル座標で中心と幅・高さ
                    double xc = (xMin + xMax) / 2.0;
                    double yc = (yMin + yMax) / 2.0;
                    double wAbs = xMax - xMin;
                    double hAbs = yMax - yMin;

                    // At 0 or 180 the box is kept; at 90 or 270 width and height are exchanged.
                    // default catches any other remainder, such as -90, and swaps too.
                    switch (angle % 180)
                    {
                        case 0:
                            break;
                        case 90:
                        default:
                            var ttt = hAbs;
                            hAbs = wAbs;
                            wAbs = ttt;
                            break;

                    }

                    // Lines whose height after the swap is under 3 pixels produce no row.
                    if (hAbs < 3) continue;

                    // ピクセル座標を画像サイズで割る処理
                    // erp_searchable_pdfでは画像を150PDPIで出力している。
                    // （PDFサイズは72PDPIであることに注意）

                    double xN = xc / SourceWidth;
                    double yN = yc / SourceHeight;      // 画像は左上が基準、PDFは左下が基準のため、Yは後で補正する。
                    double wN = wAbs / SourceWidth;
                    double hN = hAbs / SourceHeight;

                    // 検査表示用の情報保管
                    int Min_SourceBase = Math.Min(SourceWidth, SourceHeight);
                    int Max_SourceBase = Math.Max(SourceWidth, SourceHeight);

                    if (isPortrait == true)
                    {
                        xN = (xc / Min_SourceBase);
                        yN = (yc / Max_SourceBase);
                        wN = (wAbs / Min_SourceBase);
                        hN = (hAbs / Max_SourceBase);
                    }
                    else
                    {
                        xN = (xc / Max_SourceBase);
                        yN = (yc / Min_SourceBase);
                        wN = (wAbs / Max_SourceBase);
                        hN = (hAbs / Min_SourceBase);
                    }

                    // フォントサイズ算出
                    const double deviceDpi = 150.0;
                    const double pdfDpi = 72.0;

                    // pdfHeight cancels out: mmPerPx is 25.4/150 for any nonzero height, so the
                    // size reduces to shortSidePx * 0.384. Example: a 40-pixel short side gives
                    // 15.36 pt, which snaps to 16.
                    double imgHeightPx = pdfHeight * (pdfDpi / deviceDpi);

                    // 画像1ピクセルあたりのミリ数
                    double mmPerPx = imgHeightPx * 25.4 / pdfDpi / pdfHeight;
                    double shortSidePx = Math.Min(wAbs, hAbs);

                    double fontSizePt = shortSidePx * mmPerPx * (pdfDpi / 25.4);
                    fontSizePt = fontSizePt * 0.8; // 経験的補正

                    // 縦方向にテキスト入力をする
                    int increaseAngle = 0;

                    // A box whose short side is its width is turned a quarter turn: the new left
                    // is 1 minus the old top, the new top is the old left, and the size fractions
                    // swap. Example: xN 0.2, yN 0.25 become xN 0.75, yN 0.2.
                    if (shortSidePx != hAbs)
                    {
                        increaseAngle = 90;

                        double tt = yN;
                        yN = xN;
                        xN = 1 - tt;

                        double tt2 = hN;
                        hN = wN;
                        wN = tt2;
                    }

                    fontSizePt = SnapFontSize(fontSizePt);

                    int textStyle = 0;

                    // line_index restarts at 0 on each page and is incremented before use, so rows
                    // on a page get z-orders 1, 2, 3 and rows on different pages can share one.
                    line_index++;
                    string fieldName = "hidetext_ocr_";

                    int i = 1;
                    while (tbl.AsEnumerable().Any(r => r.Field<string>("FieldName") == fieldName))
                    {
                        fieldName = $"{"hidetext_ocr_"}_{i}";
                        i++;
                    }

                    int colorARGB = (((SolidColorBrush)foreBrush).Color.A << 24) |
                                    (((SolidColorBrush)foreBrush).Color.R << 16) |
                                    (((SolidColorBrush)foreBrush).Color.G << 8) |
                                    (((SolidColorBrush)foreBrush).Color.B);
                    int backColorARGB = (((SolidColorBrush)backBrush).Color.A << 24) |
                                    (((SolidColorBrush)backBrush).Color.R << 16) |
                                    (((SolidColorBrush)backBrush).Color.G << 8) |
                                    (((SolidColorBrush)backBrush).Color.B);

                    var row = tbl.NewRow();
                    row["Font"] = "Meiryo";
                    row["Size"] = fontSizePt;
                    row["ColorARGB"] = colorARGB;
                    row["BackColorARGB"] = backColorARGB;
                    row["Text"] = lineText;
                    row["Top"] = yN;
                    row["Left"] = xN;
                    row["Style"] = textStyle;
                    row["Page"] = page_index;
                    row["URL"] = null;
                    row["ID"] = fieldName;
                    row["Width"] = wN;
                    row["Height"] = hN;
                    // The OCR page angle is again left out; only the user rotation and the
                    // vertical-text quarter turn count.
                    row["Rotation"] = (rotateByUser + increaseAngle) % 360;
                    row["zindex"] = line_index;
                    row["FieldName"] = fieldName;
                    tbl.Rows.Add(row);
                }
            }
            return tbl;
        }

        /// <summary>
        /// テキスト内の「contents」だけを抜き出したOCR展開
        /// </summary>
        /// <param name="json"></param>
        /// <param name="pageInfo"></param>
        /// <param name="foreBrush"></param>
        /// <param name="backBrush"></param>
        /// <returns></returns>
        public DataSet1.DataTableTextPlacementDataTable LoadOcrJson_CONTENT(string json, PageRawInfo pageInfo, Brush foreBrush, Brush backBrush)
        {
            // Places the whole content string as a single row, sized by measuring it in a WPF
            // TextBlock; no polygons are read.
            var tbl = new DataSet1.DataTableTextPlacementDataTable();

            int SourceWidth = 150, SourceHeight = 150;
            (SourceWidth, SourceHeight) = getPDFpixelsize(pageInfo);

            var jo = JObject.Parse(json);
            // content must be present: a missing token is null and ToString on it throws.
            var content = jo["analyzeResult"]["content"].ToString();


            int page_index = 1;
            int line_index = 0;

            // The row always uses this size; nothing here scales it to the page.
            const double baseFs = 10.5;   // 10.5Ptが最低文字サイズ

            // --- 仮配置サイズ（計測用） ---
            var tb = new TextBlock
            {
                Text = content,
                FontFamily = new FontFamily("Meiryo"),
                FontSize = baseFs,
                TextWrapping = TextWrapping.Wrap,
                Foreground = foreBrush,
                Background = backBrush
            };
            // With unbounded width, wrapping has nothing to wrap against, so only explicit line
            // breaks shape the block; DesiredSize is in WPF device-independent units, and creating
            // the TextBlock needs an STA thread.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            double w_use_px = tb.DesiredSize.Width;
            double h_use_px = tb.DesiredSize.Height;

            // 計測したサイズが画像サイズを超えないようにする
            if (w_use_px > SourceWidth)
                w_use_px = SourceWidth;
            // With a nonzero image size this keeps wN and hN at most 1.
            if (h_use_px > SourceHeight)
                h_use_px = SourceHeight;

            double cx = (w_use_px / 2.0);
            double cy = (h_use_px / 2.0);

            // Left and Top hold the centre of a box anchored at the image's top-left corner.
            // Example: a 600x300 block on 1240x1754 gives xN 0.242, yN 0.086, wN 0.484, hN 0.171.
            double xN = cx / SourceWidth;
            double yN = cy / SourceHeight;
            double wN = w_use_px / SourceWidth;
            double hN = h_use_px / SourceHeight;

            int textStyle = 0;

            line_index++;
            string fieldName = "hidetext_ocr_";

            int i = 1;
            while (tbl.AsEnumerable().Any(r => r.Field<string>("FieldName") == fieldName))
            {
                fieldName = $"{"hidetext_ocr_"}_{i}";
                i++;
            }

            int colorARGB = (((SolidColorBrush)foreBrush).Color.A << 24) |
                            (((SolidColorBrush)foreBrush).Color.R << 16) |
                            (((SolidColorBrush)foreBrush).Color.G << 8) |
                            (((SolidColorBrush)foreBrush).Color.B);
            int backColorARGB = (((SolidColorBrush)backBrush).Color.A << 24) |
                            (((SolidColorBrush)backBrush).Color.R << 16) |
                            (((SolidColorBrush)backBrush).Color.G << 8) |
                            (((SolidColorBrush)backBrush).Color.B);

            var row = tbl.NewRow();
            row["Font"] = "Meiryo";
            row["Size"] = baseFs;
            row["ColorARGB"] = colorARGB;
            row["BackColorARGB"] = backColorARGB;
            row["Text"] = content;
            row["Top"] = yN;
            row["Left"] = xN;
            row["Style"] = textStyle;
            // content is not split by page, so the row is always placed on page 1 with no
            // rotation.
            row["Page"] = page_index;
            row["URL"] = null;
            row["ID"] = fieldName;
            row["Width"] = wN;
            row["Height"] = hN;
            row["Rotation"] = 0;
            row["zindex"] = line_index;
            row["FieldName"] = fieldName;
            tbl.Rows.Add(row);

            return tbl;
        }

        /// <summary>
        /// OCR結果の先頭ページの縦横比から縦向きかどうかを判定
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public bool? DetectPageOrientationIsPortrait(string json)
        {
            // Judges only from the first page's reported width and height; null when analyzeResult
            // or pages is missing.
            var jo = JObject.Parse(json);
            var page = jo["analyzeResult"]?["pages"]?[0];
            if (page is null) return null;

            double width = (double)page["width"];
            double height = (double)page["height"];
            NormalizeAngle((double)page["angle"]);

            // A square page counts as portrait.
            if (width > height) return false;

            return true;
        }

        /// <summary>
        /// ページ画像のピクセルサイズを取得
        /// </summary>
        /// <param name="pageinfo"></param>
        /// <returns></returns>
        public (int, int) getPDFpixelsize(PageRawInfo pageinfo)
        {
            // Decodes the page image only to read its pixel dimensions; (0, 0) when pageinfo or
            // its ImagePath is null. The path goes straight into a Uri, so it must be absolute.
            int width = 0;
            int height = 0;

            if (pageinfo is not null && pageinfo.ImagePath is not null)
            {
                string imagePath = pageinfo.ImagePath;

                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad reads the whole image during EndInit, so the file is not held open
                // afterwards.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(imagePath);
                bitmap.EndInit();
                // Freezing makes the bitmap immutable and usable from other threads.
                bitmap.Freeze();

                width = bitmap.PixelWidth;
                height = bitmap.PixelHeight;
            }

            return (width, height);
        }

        /// <summary>
        /// Wordの並びから縦書きかどうかを判定
        /// </summary>
        /// <param name="json"></param>
        /// <param name="pageInfo"></param>
        /// <returns></returns>
        public bool? DetectIsVerticalByJson(string json, PageRawInfo pageInfo)
        {
            // Decides vertical writing for the first page only, from word flow; null when pages is
            // missing or empty, or the first page's words array is missing or empty.
            getPDFpixelsize(pageInfo);

            var jo = JObject.Parse(json);
            var pages = jo["analyzeResult"]["pages"];
            if (pages is null || pages.Count() == 0) return null;

            var page = pages[0];
            var words = page["words"];
            if (words is null) return null;

            int angle = NormalizeAngle((double)page["angle"]);

            // Unlike in the word loader, these WordInfo objects are built with the snapped page
            // angle.
            var wordList = words.Select(w => new WordInfo(w, angle)).ToList();
            if (wordList.Count == 0) return null;

            return DetectVerticalByFlow(wordList, angle);
        }

        /// <summary>
        /// 先頭ページのOCR角度を取得
        /// </summary>
        /// <param name="json"></param>
        /// <returns></returns>
        public int? DetectAngle(string json)
        {
            // Returns the first page's angle snapped by NormalizeAngle, or null when analyzeResult
            // or pages is missing.
            var jo = JObject.Parse(json);
            var page = jo["analyzeResult"]?["pages"]?[0];
            if (page is null) return null;

            return NormalizeAngle((double)page["angle"]);
        }
    }
}
