/*
 * Searches the open document and the folder tree, and runs OCR on a page. Enter in the search box
 * gathers word-level matches from the working PDF with PdfPig on a background thread, then
 * file-name matches from the tree. The combined list fills a popup, and text hits are grouped by
 * page for highlighting. Picking a hit either moves to its page or opens its file. The OCR button
 * uploads the selected page image, polls the returned operation until it ends, saves the JSON and
 * hands it to RUNOCR to place the text.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using Path = System.IO.Path;

namespace PDFNET
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック（検索と AI OCR）
    /// </summary>
    public partial class MainWindow : Window
    {
        #region 検索

        /// <summary>
        /// Enter で検索：作業PDF の文字（ページと位置つき）と、ツリーに読み込まれているファイル名。
        /// </summary>
        private async void textbox_search_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;

            // The trimmed query is kept in the field as well as in the local copy.
            _searchText = textbox_search.Text.Trim();
            string text = _searchText;
            // A new list each time means an empty query clears the popup and, through ShowHits,
            // the highlights.
            AllHits = new List<SearchHit>();
            if (text != "")
            {
                // 作業PDF (edit_temp_d.pdf) の中のページ番号で読み、一覧のページ番号で持つ
                var pages = viewModel.PageVM.PdfPages.Select(p => (p.PageNumber, p.OriginalPageNumber)).ToList();
                string pdfPath = viewModel.tempPdfPath_d;
                // If the working file is missing, the PDF text search is skipped and only file
                // names are searched.
                if (File.Exists(pdfPath)) AllHits.AddRange(await Task.Run(() => FindPdfTextHits(pdfPath, pages, text)));

                List<SearchHit> fileHits = new List<SearchHit>();
                FindFileNameHits(viewModel.TreeVM.FolderTreeItems, text, fileHits);
                // The separator is added only when both kinds of hit exist.
                if (AllHits.Count > 0 && fileHits.Count > 0) AllHits.Add(new SearchHit { Type = HitType.Separator, Text = "――――――――" });
                AllHits.AddRange(fileHits);
            }

            listbox_hits.ItemsSource = AllHits;
            popupSearch.IsOpen = AllHits.Count > 0;
            // The "not found" message appears only for a non-empty query with no hits.
            if (text != "" && AllHits.Count == 0) MessageBox.Show("見つかりませんでした");
            ShowHits();
        }

        /// <summary>
        /// Opens the PDF for this search only; the using declaration closes it on return.
        /// </summary>
        private static List<SearchHit> FindPdfTextHits(string pdfPath, List<(int PageNumber, int OriginalPageNumber)> pages, string text)
        {
            List<SearchHit> hits = new List<SearchHit>();
            using PdfDocument document = PdfDocument.Open(pdfPath);
            foreach (var (pageNumber, originalPageNumber) in pages)
            {
                // Skips pages whose original number lies outside the file, for example 0 or a
                // number past NumberOfPages.
                if (originalPageNumber < 1 || originalPageNumber > document.NumberOfPages) continue;
                foreach (Word word in document.GetPage(originalPageNumber).GetWords())
                {
                    // Matching is done per extracted word, ignoring case, so a phrase that spans
                    // two words is not found as a whole.
                    if (word.Text.Contains(text, StringComparison.OrdinalIgnoreCase))
                    {
                        // The hit keeps the display page number and the word's PDF-space box,
                        // which the highlight is drawn from.
                        hits.Add(new SearchHit { FilePath = pdfPath, PageNumber = pageNumber, Rect = word.BoundingBox, Text = word.Text });
                    }
                }
            }
            return hits;
        }

        private static void FindFileNameHits(IEnumerable<TreeItem> items, string text, List<SearchHit> hits)
        {
            foreach (TreeItem item in items)
            {
                // A dummy item is skipped together with its whole subtree, because the recursion
                // below is never reached for it.
                if (item.IsDummy) continue;
                if ((item.HasPdf || item.HasPdfNet) && item.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
                {
                    // When a node has both files, the PDF path is used.
                    hits.Add(new SearchHit { Type = HitType.FileName, FilePath = item.HasPdf ? item.PdfPath : item.PdfNetPath, Node = item, Text = item.Name });
                }
                // Recurses depth-first into AllChildren, so hits follow tree order.
                FindFileNameHits(item.AllChildren, text, hits);
            }
        }

        /// <summary>
        /// 文字のヒットをページごとに分け、今のページのハイライトを描き直す（ページを替えると HitsByPage は消える）。
        /// </summary>
        private void ShowHits()
        {
            // Only PdfText hits are grouped; for example, three matches on page 2 become
            // HitsByPage[2] with three entries.
            HitsByPage = AllHits.Where(h => h.Type == HitType.PdfText).GroupBy(h => h.PageNumber).ToDictionary(g => g.Key, g => g.ToList());
            RedrawStampsForCurrentPage();
        }

        /// <summary>
        /// 文字のヒットはそのページへ、ファイル名のヒットはツリーで選んだ時と同じようにそのファイルを開く。
        /// </summary>
        private void listbox_hits_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listbox_hits.SelectedItem is not SearchHit hit) return;

            if (hit.Type == HitType.PdfText)
            {
                // Converts the 1-based page number to the 0-based index.
                viewModel.PageVM.SelectedPageIndex = hit.PageNumber - 1;
                // Redraws the highlights for the newly selected page.
                ShowHits();
            }
            else if (hit.Type == HitType.FileName && hit.Node != null)
            {
                // Opens the node the same way a tree selection does: PDF nodes through
                // OnTreePathSelected, the others as a project edit.
                if (hit.Node.HasPdf) OnTreePathSelected(hit.Node);
                else OnEditPdfNetRequested(hit.Node);
            }
        }

        #endregion

        #region AI OCR

        /// <summary>
        /// 選択中ページの画像を文字認識サービスに送り、結果を ocr_debug_(時刻).json に保存してページに置く。
        /// </summary>
        private async void buttonOCR_Click(object sender, RoutedEventArgs e)
        {
            PageRawInfo page = viewModel.PageVM.SelectedPage;
            // Both a page and its rendered image are needed, because the image file is what gets
            // uploaded.
            if (page == null || page.ImagePath == null)
            {
                MessageBox.Show("ページが選択されていません");
                return;
            }

            // The progress window is hidden in finally, on success and on failure alike.
            Window progressWindow = showProgresswindow("OCR中", "文字を認識しています。しばらくお待ちください...", this);
            string json;
            try
            {
                json = await RequestOcr(page.ImagePath);
            }
            catch (Exception ex)
            {
                MessageBox.Show("OCRエラー\n" + ex.Message);
                // After an error nothing is saved or placed.
                return;
            }
            finally
            {
                hideProgresswindow(progressWindow);
            }

            // The name has one-second precision, so two runs within the same second write the same
            // file.
            File.WriteAllText(Path.Combine(AppPaths.tempDir, $"ocr_debug_{DateTime.Now:yyyyMMdd_HHmmss}.json"), json);
            RUNOCR(json, page.Rotation);
        }

        /// <summary>
        /// 画像を送ると StartResponse が返る。その operationLocation を、状態が notStarted / running で
        /// なくなるまで問い合わせ、succeeded ならその JSON（analyzeResult を含む）を返す。
        /// </summary>
        private static async Task<string> RequestOcr(string imagePath)
        {
            // A new client is made for each request and disposed when the method returns.
            using var client = new HttpClient();
            var content = new MultipartFormDataContent();
            // Sends the image bytes as the form field "file" under the image's own file name.
            content.Add(new ByteArrayContent(await File.ReadAllBytesAsync(imagePath)), "file", Path.GetFileName(imagePath));

            var response = await client.PostAsync(Config.ocrServiceUrl, content);
            string startJson = await response.Content.ReadAsStringAsync();
            StartResponse? start = JsonConvert.DeserializeObject<StartResponse>(startJson);
            // Any unusable start reply is thrown with its raw body, which the caller shows in its
            // error box.
            if (start == null || !start.success || string.IsNullOrEmpty(start.operationLocation))
            {
                throw new Exception(startJson);
            }

            while (true)
            {
                // Waits a second before every poll, so a result takes at least one second.
                await Task.Delay(1000);
                string json = await client.GetStringAsync(start.operationLocation);
                string? status = JObject.Parse(json)["status"]?.ToString();
                // Keeps polling with no limit while the status is notStarted or running. A missing
                // status counts as failure and throws.
                if (status == "notStarted" || status == "running") continue;
                if (status != "succeeded") throw new Exception(json);
                return json;
            }
        }

        #endregion
    }
}
