/*
 * Shows a side-by-side comparison between a page's extracted text and the text recovered from the
 * watermark embedded in that text. ParseSource splits the source into pages, each with a body and
 * its `<l>` watermark fragments. DecodeWatermarks joins every page's fragments, takes the first
 * `<w>` payload, Base64/UTF-8 decodes it and splits it at "ORIGINAL=" into header and body.
 * ProcessText compares the first page's body with the decoded body position by position, ignoring
 * spaces, tabs and line breaks. It highlights the differing characters in two FlowDocuments, lists
 * them in the status box and scrolls each side to its first difference. All work runs once, from
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Printing;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Image = System.Windows.Controls.Image;
using Color = System.Windows.Media.Color;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace PDFNET
{
    /// <summary>
    /// TextInformationWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class TextInformationWindow : Window
    {
        /// <summary>
        /// Filled in by ParseDecodedHeader, which writes into this same instance on every call, so
        /// keys absent from a later header keep their earlier values.
        /// </summary>
        public PdfHeaderInfo header = new PdfHeaderInfo();
        /// <summary>
        /// Raw text passed to the constructor; ProcessText parses it once and it is not read
        /// afterwards.
        /// </summary>
        private string _sourceText;

        /// <summary>
        /// InitializeComponent must run before ProcessText, because processing writes straight into
        /// the named controls created from the XAML.
        /// </summary>
        public TextInformationWindow(string sourcetext)
        {
            InitializeComponent();
            _sourceText = sourcetext;
            ProcessText();
        }
        /// <summary>
        /// Parse, decode, diff, render both sides, report the result, scroll and lay out, in that
        /// order. When decoding fails, only the left side is built, without highlights, and the
        /// method stops before any diff or layout work.
        /// </summary>
        private void ProcessText()
        {
            var doc = ParseSource(_sourceText);
            // Only the first page's body is compared, while the decoded body comes from all pages'
            // watermark fragments; a source with no "--- Page N ---" line leaves Pages empty, so
            // this index throws.
            var page = doc.Pages[0];

            // デコード
            bool decoded = DecodeWatermarks(doc);
            // With no usable watermark, DecodeWatermarks has already collapsed the marking panels;
            // the left side is still shown so the page text stays visible.
            if (!decoded)
            {
                BuildLeftDocument(page, null);
                return;
            }

            // 1) 差分箇所の算出
            string originalBody = page.Body.Replace("\r\n", "\n");
            // Both bodies are brought to "\n" line endings so that index maps and the
            // FlowDocuments built later count one character per line break.
            string decodedBody = page.WatermarkBlock.DecodedBody.Replace("\r\n", "\n");

            // Indices in diffSet refer to the strings after Clean (no spaces, tabs, CR or LF), not
            // to the bodies themselves.
            var diffSet = DiffIgnoringNewlines(originalBody, decodedBody);
            // Each map records which body positions survive Clean, so a cleaned-string index can
            // be turned back into a position in the "\n"-normalized body.
            var mapOrig = BuildIndexMap(originalBody);
            var mapDecode = BuildIndexMap(decodedBody);

            // Each side gets its own converted set because the same cleaned index lands at
            // different body positions when the two texts have different spacing or line breaks.
            var diffFlowOrig = ConvertDiffToFlowIndices(diffSet, mapOrig);
            var diffFlowDecode = ConvertDiffToFlowIndices(diffSet, mapDecode);

            // 1) 左側を表示
            BuildLeftDocument(page, diffFlowOrig);

            // 2) 右側を表示
            BuildRightDocument(decodedBody, diffFlowDecode, page.WatermarkBlock.DecodedHeader);

            //3) 透かし情報をフォーマットして表示
            BuildMarkingInformation(page.WatermarkBlock.DecodedHeader);

            // 3) 不一致判定（改行無視済み差分の中で実質的なズレのみ）。位置は両側とも Clean 後の文字で数え、
            // 片側にしかない末尾の文字も不一致に数える
            string cleanOrig = Clean(originalBody);
            string cleanDecode = Clean(decodedBody);
            // A differing position counts as meaningful when at least one side has a visible
            // character there. A position is dropped when both sides hold whitespace or control
            // characters that Clean keeps (Clean removes only space, tab, CR and LF), or when one
            // side holds such a character and the other has run out of text.
            var meaningfulDiffs = diffSet
                .Where(i =>
                    (i < cleanOrig.Length && !char.IsWhiteSpace(cleanOrig[i]) && !char.IsControl(cleanOrig[i])) ||
                    (i < cleanDecode.Length && !char.IsWhiteSpace(cleanDecode[i]) && !char.IsControl(cleanDecode[i]))
                )
                .OrderBy(i => i)
                .ToList();

            if (meaningfulDiffs.Count > 0)
            {
                StatusTextBlock.Text = $"不一致があります（{meaningfulDiffs.Count} 箇所）\r\n";
                StatusTextBlock.Foreground = Brushes.Red;

                // 全 diff 箇所をリスト表示（位置は改行・空白を除いて数える）
                var diffList = diffSet.OrderBy(i => i).Select(i => new
                {
                    Index = i,
                    Original = (i < cleanOrig.Length) ? cleanOrig[i].ToString() : "",
                    Decoded = (i < cleanDecode.Length) ? cleanDecode[i].ToString() : ""
                }).ToList();

                // Every position in diffSet is listed, including ones filtered out of the count
                // above, so the list can be longer than the count shown in the first line.
                var sb = new StringBuilder();
                foreach (var d in diffList)
                {
                    sb.AppendLine($"位置 {d.Index}: PDF='{d.Original}' / WM='{d.Decoded}'");
                }

                StatusTextBlock.Text += sb.ToString();
            }
            else
            {
                StatusTextBlock.Text = "一致しています";
                StatusTextBlock.Foreground = Brushes.Green;
            }

            // 4) 最初の差分箇所へスクロール
            int? minOrig = diffFlowOrig.Count > 0 ? diffFlowOrig.Min() : (int?)null;
            int? minDecode = diffFlowDecode.Count > 0 ? diffFlowDecode.Min() : (int?)null;

            // With no differences on either side, both views go back to the top. Otherwise each
            // side scrolls to its own smallest highlighted position.
            if (!minOrig.HasValue && !minDecode.HasValue)
            {
                ScrollToIndex(LeftTextBox, LeftTextBox.Document, 0);
                ScrollToIndex(RightTextBox, RightTextBox.Document, 0);
            }
            else
            {
                int min = (new[] { minOrig, minDecode })
                          .Where(x => x.HasValue)
                          .Min()!.Value;

                if (minOrig.HasValue)
                {
                    ScrollToIndex(LeftTextBox, LeftTextBox.Document, minOrig.Value);
                }
                else
                {
                    // A side without highlights gets int.MaxValue. GetTextPointerAt then runs past
                    // every character and returns ContentEnd, so that view scrolls to its end.
                    ScrollToIndex(LeftTextBox, LeftTextBox.Document, int.MaxValue);
                }

                if (minDecode.HasValue)
                {
                    ScrollToIndex(RightTextBox, RightTextBox.Document, minDecode.Value);
                }
                else
                {
                    ScrollToIndex(RightTextBox, RightTextBox.Document, int.MaxValue);
                }
            }

            // 6) 右側テキストの有無によりレイアウトを調整
            AdjustLayout(decodedBody);
        }

        /// <summary>
        /// Counts characters inside text runs and one per LineBreak, as BuildUnifiedDocument numbers
        /// the body. Other elements add nothing to the count.
        /// </summary>
        public static TextPointer GetTextPointerAt(FlowDocument doc, int charIndex)
        {
            // 最初のポインタ（文書の先頭）
            TextPointer start = doc.ContentStart;

            // Running count of characters passed, on the same numbering as BuildUnifiedDocument:
            // one per text character and one per LineBreak. For "a\nb", index 2 skips 'a' (count
            // 1) and the LineBreak (count 2), then stops in the 'b' run.
            int currentIndex = 0;

            while (start != null && start.CompareTo(doc.ContentEnd) < 0)
            {
                TextPointerContext ctx = start.GetPointerContext(LogicalDirection.Forward);

                if (ctx == TextPointerContext.Text)
                {
                    // Text ノードの場合
                    string text = start.GetTextInRun(LogicalDirection.Forward);

                    // The target falls inside this run when the count after the run would pass it.
                    // The offset is relative to the run's start; here each run holds one
                    // character, so it is 0.
                    if (currentIndex + text.Length > charIndex)
                    {
                        // このノード内に見つかった
                        int offset = charIndex - currentIndex;
                        return start.GetPositionAtOffset(offset);
                    }

                    // Element starts other than LineBreak, such as Run and Paragraph boundaries,
                    // move the pointer without adding to the count.
                    currentIndex += text.Length;
                }
                else if (ctx == TextPointerContext.ElementStart && start.GetAdjacentElement(LogicalDirection.Forward) is LineBreak)
                {
                    // 改行も1文字として数える
                    currentIndex++;
                }

                // 次のポインタへ進む
                start = start.GetNextContextPosition(LogicalDirection.Forward);
            }

            // 見つからない場合（charIndex が大きすぎる）
            return doc.ContentEnd;
        }

        /// <summary>
        /// Finds the ScrollViewer inside the RichTextBox template through MainWindow.FindChild; it
        /// may be null if the template has not been applied yet.
        /// </summary>
        private ScrollViewer GetScrollViewer(RichTextBox rtb)
        {
            return FindVisualChild<ScrollViewer>(rtb);
        }
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject => MainWindow.FindChild<T>(parent);
        /// <summary>
        /// Maps a character index to a TextPointer now, but measures and scrolls later on the
        /// dispatcher, when layout has had a chance to run.
        /// </summary>
        private void ScrollToIndex(RichTextBox rtb, FlowDocument doc, int index)
        {
            TextPointer tp = GetTextPointerAt(doc, index);
            if (tp == null)
                return;

            // Loaded priority defers the work until after layout and rendering of the newly
            // assigned document; measuring earlier would give character rectangles that do not
            // match the final layout.
            rtb.Dispatcher.BeginInvoke(new Action(() =>
            {
                var sv = GetScrollViewer(rtb);
                if (sv == null)
                    return;

                Rect rect = tp.GetCharacterRect(LogicalDirection.Forward);

                sv.ScrollToVerticalOffset(rect.Top);
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        /// <summary>
        /// Reads each "KEY=value" segment between semicolons into the shared header field. Key
        /// matching is case-sensitive, and everything after the first '=' is kept, so a value may
        /// itself contain '='. Segments with unknown keys are ignored, and a repeated key leaves
        /// its last value.
        /// </summary>
        public PdfHeaderInfo ParseDecodedHeader(string decodedHeader)
        {

            // 例: "PC=PCname1;USER=user1;DATE=20251017230400;FILE=kkk.pdf;"
            var parts = decodedHeader.Split(';');

            foreach (var part in parts)
            {
                var kv = part.Trim();
                if (kv.StartsWith("PC="))
                    header.PCName = kv.Substring(3);
                else if (kv.StartsWith("USER="))
                    header.UserName = kv.Substring(5);
                else if (kv.StartsWith("DATE="))
                    header.Date = kv.Substring(5);
                else if (kv.StartsWith("FILE="))
                    header.FileName = kv.Substring(5);
                else if (kv.StartsWith("DESTINATION="))
                    header.Destination = kv.Substring("DESTINATION=".Length);
                else if (kv.StartsWith("PURPOSE="))
                    header.Purpose = kv.Substring("PURPOSE=".Length);
            }

            return header;
        }
        private bool IsIgnored(char c)
        {
            // 無視するもの：改行、CR、スペース、タブ
            return c == '\n' || c == '\r' || c == ' ' || c == '\t';
        }

        /// <summary>
        /// Removes exactly the characters IsIgnored lists. Both the diff and the
        /// meaningful-difference filter index into strings produced here.
        /// </summary>
        private string Clean(string s)
        {
            return new string(s.Where(c => !IsIgnored(c)).ToArray());
        }

        /// <summary>
        /// Unlike Clean, this keeps tab characters.
        /// </summary>
        private string RemoveNewlines(string s)
        {
            return new string(s.Where(c => c != '\n' && c != '\r' && c != ' ').ToArray());
        }
        /// <summary>
        /// The result has one entry per character of s: -1 for a character Clean removes, otherwise
        /// the character's own index. For "a b\nc" the map is [0, -1, 2, -1, 4].
        /// </summary>
        private List<int> BuildIndexMap(string s)
        {
            var map = new List<int>();
            for (int i = 0; i < s.Length; i++)
            {
                if (IsIgnored(s[i])) map.Add(-1);
                else map.Add(i);
            }
            return map;
        }

        /// <summary>
        /// For each cleaned index, walks the map counting kept entries until the count equals the
        /// index and stores that body position. With map [0, -1, 2, -1, 4], cleaned index 2 becomes
        /// 4. An index beyond the kept characters of this side adds nothing. The walk is per
        /// difference, so the cost grows with differences × text length.
        /// </summary>
        private HashSet<int> ConvertDiffToFlowIndices(HashSet<int> diffs, List<int> map)
        {
            var flowIndices = new HashSet<int>();
            foreach (int diff in diffs)
            {
                int flowIndex = 0;
                for (int i = 0; i < map.Count; i++)
                {
                    if (map[i] == -1) continue;
                    if (flowIndex == diff)
                    {
                        flowIndices.Add(i);
                        break;
                    }
                    flowIndex++;
                }
            }
            return flowIndices;
        }

        /// <summary>
        /// Also called with null highlights when decoding fails. The watermark box shows the page's
        /// `&lt;l&gt;` fragments one per line.
        /// </summary>
        public void BuildLeftDocument(ParsedPage page, HashSet<int> diffIndices)
        {
            var doc = BuildUnifiedDocument(page.Body, diffIndices);
            LeftTextBox.Document = doc;
            HeaderTextBox.Text = page.Header;
            TagTextBox.Text = string.Join("\r\n", page.WatermarkLines);
        }

        /// <summary>
        /// The decoded header is shown raw here; BuildMarkingInformation shows the same header
        /// split into labelled fields.
        /// </summary>
        private void BuildRightDocument(string decoded, HashSet<int> diffIndices, string decodedHeader)
        {
            var doc = BuildUnifiedDocument(decoded, diffIndices);
            RightTextBox.Document = doc;
            RightHeaderTextBox.Text = decodedHeader;
        }

        /// <summary>
        /// Fills the six labelled fields from the "KEY=value;" header. A blank header returns early
        /// and leaves the labels as they were.
        /// </summary>
        private void BuildMarkingInformation(string decodedHeader)
        {
            if (string.IsNullOrWhiteSpace(decodedHeader))
                return;

            var headerParts = decodedHeader
                .Split(';')
                .Where(p => p.Contains("="))           // = が含まれているペアだけ取る
                .Select(p => p.Trim())
                .ToList();

            string pc = "";
            string user = "";
            string date = "";
            string file = "";
            string destination = "";
            string purpose = "";

            foreach (var pair in headerParts)
            {
                // A segment holding more than one '=' splits into more than two parts and is
                // skipped entirely, so a value that contains '=' leaves its field empty;
                // ParseDecodedHeader keeps such values.
                var kv = pair.Split('=');
                if (kv.Length != 2) continue;

                // Keys are upper-cased here, so "pc=" and "PC=" both fill the PC field; a later
                // duplicate key overwrites an earlier one.
                string key = kv[0].Trim().ToUpper();
                string value = kv[1].Trim();

                switch (key)
                {
                    case "PC":
                        pc = value;
                        break;

                    case "USER":
                        user = value;
                        break;

                    case "DATE":
                        date = value;
                        break;

                    case "FILE":
                        file = value;
                        break;

                    case "DESTINATION":
                        destination = value;
                        break;

                    case "PURPOSE":
                        purpose = value;
                        break;
                }
            }

            Header_PCName.Text = "PC名：" + pc;
            Header_UserName.Text = "ユーザー名：" + user;
            Header_Time.Text = "マーク日時：" + date;
            Header_FileName.Text = "ファイル名：" + file;
            Header_Destination.Text = "発行先：" + destination;
            Header_Purpose.Text = "発行目的：" + purpose;
        }
        /// <summary>
        /// Builds one Run per character, "\n" and "\r" included, with no LineBreak elements.
        /// Highlights go by raw string index, which is a different numbering from the one
        /// BuildUnifiedDocument and GetTextPointerAt use.
        /// </summary>
        public FlowDocument BuildRightOutputs(string decoded, HashSet<int> diffTrimmed)
        {
            StringBuilder outputs = new StringBuilder();
            // RightTextBox に FlowDocument を作成
            var doc = new FlowDocument();
            var paragraph = new Paragraph();

            for (int si = 0; si < decoded.Length; si++)
            {
                char c = decoded[si];
                var run = new Run(c.ToString());
                if (diffTrimmed.Contains(si))
                {
                    run.Background = Brushes.Yellow;
                    run.Foreground = Brushes.Red;
                }
                paragraph.Inlines.Add(run);
            }
            doc.Blocks.Add(paragraph);

            return doc;
        }
        /// <summary>
        /// 改行を維持しつつ FlowDocument を構築。差分は flowIndex ベース
        /// </summary>
        public FlowDocument BuildUnifiedDocument(string text, HashSet<int>? diffIndices)
        {
            text = text.Replace("\r\n", "\n");
            var doc = new FlowDocument();
            var paragraph = new Paragraph();

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];

                if (c == '\n')
                {
                    paragraph.Inlines.Add(new LineBreak());
                    continue;
                }

                // Every earlier character, a "\n" included, added exactly one inline, so
                // Inlines.Count equals i here. Highlight indices are therefore positions in the
                // "\n"-normalized text, the same positions ConvertDiffToFlowIndices produces.
                var run = new Run(c.ToString());

                // flowIndex = FlowDocument 上の Run の連番を使う
                if (diffIndices != null && diffIndices.Contains(paragraph.Inlines.Count))
                {
                    run.Background = Brushes.Yellow;
                    run.Foreground = Brushes.Red;
                }

                paragraph.Inlines.Add(run);
            }

            doc.Blocks.Add(paragraph);
            return doc;
        }

        /// <summary>
        /// One page of the parsed source: the header line, the body text outside `&lt;l&gt;` tags
        /// and the watermark fragments found inside them.
        /// </summary>
        public class ParsedPage
        {
            public string Header { get; set; } = "";
            public string Body { get; set; } = "";
            public List<string> WatermarkLines { get; set; } = new();
            public WatermarkBlock WatermarkBlock { get; set; } = new();

        }
        /// <summary>
        /// DecodeWatermarks assigns the same decoded values to every page's block.
        /// </summary>
        public class WatermarkBlock
        {
            public string RawBase64 { get; set; } = "";   // 最初の <w>～</w> の中身
            public string DecodedText { get; set; } = ""; // Base64 → UTF-8 の文字列
            public string DecodedHeader { get; set; } = ""; // ORIGINAL= の前
            public string DecodedBody { get; set; } = "";   // ORIGINAL= の後
        }
        /// <summary>
        /// Pages appear in the order their header lines occur in the source.
        /// </summary>
        public class ParsedDocument
        {
            public List<ParsedPage> Pages { get; set; } = new();
        }
        /// <summary>
        /// StartIndex points at "&lt;w&gt;"; EndIndex points past "&lt;/w&gt;" when the tag is
        /// closed, otherwise at the end of the text. Watermark stays null when no "&lt;w&gt;"
        /// exists.
        /// </summary>
        public class WatermarkResult
        {
            public string? RawText;
            public string? Watermark;
            public bool IsComplete;
            public int StartIndex;
            public int EndIndex;
        }

        /// <summary>
        /// Splits the source line by line, tracking the current page and whether an `&lt;l&gt;`
        /// fragment is still open from an earlier line. Only the first "&lt;l&gt;" and first
        /// "&lt;/l&gt;" on a line are looked at.
        /// </summary>
        public ParsedDocument ParseSource(string source)
        {
            var doc = new ParsedDocument();
            // Splitting on '\n' and trimming '\r' per line accepts both LF and CRLF input.
            var lines = source.Split('\n');

            ParsedPage current = null;
            bool pendingWatermarkBlock = false;
            StringBuilder pending = new();

            foreach (var raw in lines)
            {
                var line = raw.TrimEnd('\r');

                // Page 開始行
                var headerMatch = Regex.Match(line, @"^--- Page\s+(\d+)\s+---");
                // A page header starts a new page but does not reset an open `<l>` fragment, so a
                // fragment left open on one page is finished and stored under the next page.
                if (headerMatch.Success)
                {
                    current = new ParsedPage();
                    current.Header = line;
                    doc.Pages.Add(current);
                    continue;
                }

                // Lines before the first page header are discarded.
                if (current == null) continue;

                // 本文 or 透かし (同じ行に混在している可能性）
                string plain = "";

                // Both positions are searched on the whole line, so a "</l>" that comes before
                // "<l>" on the same line is still taken as this line's closing tag.
                int startIndex = line.IndexOf("<l>");
                int endIndex = line.IndexOf("</l>");

                // --- <l> の処理 ---

                if (startIndex >= 0)
                {
                    // 本文部分
                    if (startIndex > 0)
                        plain += line.Substring(0, startIndex);

                    pendingWatermarkBlock = true;
                    // The remainder after "<l>" is buffered first and then discarded below if the
                    // tag closes on this same line.
                    pending.Append(line.Substring(startIndex + 3));

                    if (endIndex >= 0)
                    {
                        // For "abc<l>XYZ</l>def", startIndex is 3 and endIndex 9, so contentLen is
                        // 9 − 6 = 3, giving the fragment "XYZ"; the body line becomes "abc" +
                        // "def".
                        int contentLen = (endIndex - (startIndex + 3));
                        if (contentLen > 0)
                            current.WatermarkLines.Add(line.Substring(startIndex + 3, contentLen));
                        if (endIndex + 4 < line.Length)
                            plain += line.Substring(endIndex + 4);

                        pendingWatermarkBlock = false;
                        pending.Clear();
                    }
                }
                // --- pending 状態（<l> が前行に始まっている場合） ---
                else if (pendingWatermarkBlock)
                {
                    // Continuation lines are appended with no separator, so a fragment spanning
                    // several lines is stored as one unbroken string.
                    if (endIndex >= 0)
                    {
                        pending.Append(line.Substring(0, endIndex));

                        current.WatermarkLines.Add(pending.ToString());

                        if (endIndex + 4 < line.Length)
                            plain += line.Substring(endIndex + 4);

                        pendingWatermarkBlock = false;
                        pending.Clear();
                    }
                    else
                    {
                        // A line that is entirely inside an open fragment adds nothing to the
                        // body.
                        pending.Append(line);
                    }
                }
                // --- 通常行（本文） ---
                else
                {
                    plain = line;
                }

                // --------- 本文は Body に追加する ---------
                if (!string.IsNullOrEmpty(plain))
                {
                    // Empty lines are skipped, so blank lines in the source do not reach Body;
                    // each kept line ends in "\n".
                    current.Body += plain + "\n";
                }
            }

            return doc;
        }

        /// <summary>
        /// Joins all fragments of all pages in page order, takes the first `&lt;w&gt;` payload and
        /// decodes it. Returns false, hiding the marking panels, only when decoding yields null or
        /// an empty string. A payload that cannot be decoded at all yields a fixed failure message,
        /// which is not empty, so that path still returns true.
        /// </summary>
        public bool DecodeWatermarks(ParsedDocument doc)
        {
            // --- Step 1: ページごとの透かし部分をすべて結合して 1 本の文字列へ変換 ---
            var allWatermarkText = new StringBuilder();

            foreach (var page in doc.Pages)
            {
                foreach (var wLine in page.WatermarkLines)
                {
                    allWatermarkText.Append(wLine);
                }
            }

            string combined = allWatermarkText.ToString();

            // --- Step 2: 最初の <w> を抽出 ---
            string firstWm = ExtractFirstWTag(combined);

            // --- Step 3: Base64 複合（壊れてる可能性があるので安全にデコード） ---
            string decoded = DecodeBase64AllowBroken(firstWm);

            if (String.IsNullOrEmpty(decoded))
            {
                this.MarkedInfoPanel.Visibility = Visibility.Collapsed;
                this.SecurityMarkingPanel.Visibility = Visibility.Collapsed;
                return false;
            }
            // decoded を header と body に分割
            string decodedHeader;
            string decodedBody;

            // Only the first "ORIGINAL=" splits the text. Without one, the whole decoded text
            // becomes the body and the header is empty.
            int pos = decoded.IndexOf("ORIGINAL=");
            if (pos >= 0)
            {
                decodedHeader = decoded.Substring(0, pos);

                // "ORIGINAL=" の直後の改行をスキップして本文開始
                pos += "ORIGINAL=".Length;
                // Line breaks right after "ORIGINAL=" are skipped so that the body starts with its
                // first real character.
                while (pos < decoded.Length && (decoded[pos] == '\r' || decoded[pos] == '\n'))
                    pos++;

                decodedBody = decoded.Substring(pos);
            }
            else
            {
                decodedHeader = "";
                decodedBody = decoded;
            }

            // 各ページにセット（初期実装：全ページ同じデータに対して適用）
            foreach (var p in doc.Pages)
            {
                // Every page receives the same decoded block; ProcessText reads it from the first
                // page only.
                p.WatermarkBlock.DecodedText = decoded;
                p.WatermarkBlock.DecodedHeader = decodedHeader;
                p.WatermarkBlock.DecodedBody = decodedBody;
                p.WatermarkBlock.RawBase64 = firstWm;
            }

            return true;
        }

        /// <summary>
        /// An empty or whitespace-only decoded body lets the left column take the space, with the
        /// right column sized to its content and no minimum width; otherwise both columns share the
        /// width equally.
        /// </summary>
        private void AdjustLayout(string decoded)
        {
            if (string.IsNullOrWhiteSpace(decoded))
            {
                // 右側が空 → 左側だけ表示
                MainGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                MainGrid.ColumnDefinitions[1].Width = GridLength.Auto; // 右は幅0相当
                RightTextBox.MinWidth = 0;
            }
            else
            {
                // 両方に文字がある → 左右均等
                MainGrid.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                MainGrid.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                RightTextBox.MinWidth = 200; // MinWidth 有効
            }
        }

        /// <summary>
        /// 複数ページの <l> を結合したテキストから最初の <w> を取り出して返す。
        /// <w> が途中で閉じていない場合なども考慮。
        /// これは "結合後" のテキストに対して処理する。
        /// </summary>
        private string ExtractFirstWTag(string text)
        {
            // Returns null when the text contains no "<w>", which DecodeBase64AllowBroken turns
            // into a null result.
            var result = ExtractFirstWatermark(text);
            return result.Watermark;
        }

        /// <summary>
        /// An unclosed "&lt;w&gt;" is tolerated: the payload then runs to the end of the combined
        /// text. For "ab&lt;w&gt;xyz&lt;/w&gt;", start is 2, contentStart 5 and end 8, giving "xyz"
        /// with EndIndex 12.
        /// </summary>
        private WatermarkResult ExtractFirstWatermark(string text)
        {
            var result = new WatermarkResult();
            result.RawText = text;

            // ここで先頭の<w>を探す
            int start = text.IndexOf("<w>");
            if (start < 0)
                return result; // 無い場合は空白・null

            result.StartIndex = start;

            // <w> の次から </w> を探す
            int end = text.IndexOf("</w>", start + 3);

            // end is at least start + 3 in both branches, so contentLength is never negative for
            // text found here.
            if (end < 0)
            {
                end = text.Length;
                result.IsComplete = false;
            }
            else
            {
                result.IsComplete = true;
            }

            // 真ん中だけ切り取る
            int contentStart = start + 3;
            int contentLength = end - contentStart;

            if (contentLength < 0)
                return result;

            string wmValue = text.Substring(contentStart, contentLength);
            result.Watermark = wmValue;

            result.EndIndex = (end > 0 && result.IsComplete)
                                  ? end + 4   // </w> の長さ分
                                  : end;

            return result;
        }

        /// <summary>
        /// Pads the input to a multiple of four and decodes it. If that throws, it retries with
        /// ever shorter prefixes and returns the first prefix that decodes, so trailing garbage
        /// costs only the tail. Null or empty input gives null.
        /// </summary>
        private string? DecodeBase64AllowBroken(string? base64)
        {
            if (string.IsNullOrEmpty(base64))
                return null;

            // Base64 は 4 の倍数じゃない場合は padding を補正
            int mod = base64.Length % 4;
            // A length of 10 leaves remainder 2, so two '=' are appended to reach 12.
            if (mod > 0)
                base64 = base64.PadRight(base64.Length + (4 - mod), '=');

            try
            {
                byte[] bytes = Convert.FromBase64String(base64);
                return DecodeBrokenUtf8(bytes); // 破損リカバリー付き UTF-8 変換
            }
            catch
            {
                // 壊れてる場合も可能な限り解析する
                // → 後ろから削って徐々に復元を試す
                for (int cut = base64.Length - 1; cut > 0; cut--)
                {
                    // Each prefix is re-padded on its own. The loop tries up to one prefix per
                    // character, from the longest down to a single character.
                    string slice = base64.Substring(0, cut);
                    int m = slice.Length % 4;
                    if (m > 0)
                        slice = slice.PadRight(slice.Length + (4 - m), '=');

                    try
                    {
                        byte[] bytes = Convert.FromBase64String(slice);
                        return DecodeBrokenUtf8(bytes);
                    }
                    catch
                    {
                        // 続ける
                    }
                }
            }

            // This text is returned only when no prefix decodes.
            return "(復号できませんでした)";
        }
        /// <summary>
        /// Decodes UTF-8 with a replacement fallback instead of throwing on invalid sequences.
        /// </summary>
        private string DecodeBrokenUtf8(byte[] bytes)
        {
            var dec = Encoding.UTF8.GetDecoder();
            dec.Fallback = DecoderFallback.ReplacementFallback;

            // 抜け落ち部分 ("?") に置き換わる
            char[] chars = new char[bytes.Length];
            // UTF-8 never yields more chars than bytes, so the buffer is big enough. This Decoder
            // overload does not flush, so a multi-byte character cut off at the very end is held
            // back and dropped rather than replaced.
            int used = dec.GetChars(bytes, 0, bytes.Length, chars, 0);

            return new string(chars, 0, used);
        }
        /// <summary>
        /// Compares the two cleaned strings position by position with no alignment, so one inserted
        /// or missing character marks every later position as different. The shorter side is
        /// compared as '\0' past its end. "ab c" against "abd" cleans to "abc" and "abd" and yields
        /// {2}.
        /// </summary>
        private HashSet<int> DiffIgnoringNewlines(string a, string b)
        {
            string a_trim = Clean(a);
            string b_trim = Clean(b);

            var diff = new HashSet<int>();
            int max = Math.Max(a_trim.Length, b_trim.Length);

            for (int i = 0; i < max; i++)
            {
                char charA = i < a_trim.Length ? a_trim[i] : '\0';
                char charB = i < b_trim.Length ? b_trim[i] : '\0';

                if (charA != charB)
                    diff.Add(i);
            }

            return diff;
        }
        /// <summary>
        /// Same positional comparison as DiffIgnoringNewlines, but on strings the caller has
        /// already trimmed.
        /// </summary>
        private HashSet<int> DiffTrimmed(string a_trimmed, string b_trimmed)
        {
            var diff = new HashSet<int>();
            int max = Math.Max(a_trimmed.Length, b_trimmed.Length);

            for (int i = 0; i < max; i++)
            {
                char charA = i < a_trimmed.Length ? a_trimmed[i] : '\0';
                char charB = i < b_trimmed.Length ? b_trimmed[i] : '\0';

                if (charA != charB)
                    diff.Add(i);
            }

            return diff;
        }


    }
}
