/*
 * Looks up a registration number typed into the form and shows the name, address, status and
 * registration date returned for it. The first check button posts the number, a license key and
 * the machine name as multipart form data and parses a JSON reply into InvoiceResult. The second
 * button calls GetInvoiceInfoAsync, which fetches each field with its own GET request, and writes
 * the results on the UI thread. OK and Cancel close the window with a dialog result for the
 * caller.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Markup;
using Newtonsoft.Json;

namespace PDFNET
{
    /// <summary>
    /// InvoiceCheckWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class InvoiceCheckWindow : Window
    {
        public InvoiceCheckWindow()
        {
            InitializeComponent();
        }

        private async void buttonCheck_Click(object sender, RoutedEventArgs e)
        {
            // Only surrounding whitespace is removed; an empty number is still sent.
            string number = textboxInvoice.Text.Trim();

            using var client = new HttpClient();
            using var content = new MultipartFormDataContent();
            // 認証
            string id = "";
            string pcname = System.Environment.MachineName;
            // PCライセンスファイルからライセンスキー取得
            if (System.IO.File.Exists(Config.pclicense_path))
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(Config.pclicense_path, true))
                {
                    // Only the first line is read, so an empty file leaves id empty.
                    string line1 = "";
                    while ((line1 = sr.ReadLine()) != null)
                    {
                        id = line1;// ライセンスキー
                        break; // 最初の行のみ使用
                    }
                }
            }

            // id stays empty when the license file does not exist; the request is sent anyway.
            content.Add(new StringContent(id), "id");
            content.Add(new StringContent(pcname), "pcname");
            content.Add(new StringContent(number), "invoice");

            var url = "https://invoice-check.example/api/invoice.php";
            string jsonResult;
            try
            {
                // Only HttpRequestException and TaskCanceledException are caught here; other
                // exception types are not handled in this method.
                using var response = await client.PostAsync(url, content);
                jsonResult = await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                MessageBox.Show($"照合エラー\n{ex.Message}");
                return;
            }

            // A plain substring test, so the reply is rejected only when it contains
            // "success":false written with no space after the colon.
            if (jsonResult.Contains("\"success\":false") == true)
            {
                MessageBox.Show($"照合エラー\n{jsonResult}");
                return;
            }

            // JSON fields are matched to InvoiceResult properties by name; a reply that isn't JSON is
            // shown as an error too.
            InvoiceResult result = null;
            try { result = JsonConvert.DeserializeObject<InvoiceResult>(jsonResult); } catch (JsonException) { }
            if (result == null)
            {
                MessageBox.Show($"照合エラー\n{jsonResult}");
                return;
            }

            textboxName.Text = result.name;
            textboxAddress.Text = result.address;
            textboxStatus.Text = result.status;
            textboxRegDate.Text = result.registrationDate;
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void buttonCheck2_Click(object sender, RoutedEventArgs e)
        {
            string number = textboxInvoice.Text.Trim();

            // The task is discarded, so the click handler returns at once; the continuation runs
            // after all four lookups finish or one of them faults.
            _ = GetInvoiceInfoAsync(number).ContinueWith(task =>
            {
                if (task.Exception != null)
                {
                    MessageBox.Show("照合エラー\n" + task.Exception.Message);
                    return;
                }

                var (name, address, status, regDate) = task.Result;

                // The continuation is not tied to the UI thread, so the text boxes are set through
                // the Dispatcher.
                Dispatcher.Invoke(() =>
                {
                    textboxName.Text = name;
                    textboxAddress.Text = address;
                    textboxStatus.Text = status;
                    textboxRegDate.Text = regDate;
                });
            });
        }

        /// <summary>
        /// Makes four GET requests one after another, with the number placed in the query string as
        /// given. It returns each response body as raw text, in the order name, address,
        /// registration check and registration date. A failing request ends the whole call with its
        /// exception.
        /// </summary>
        public static async Task<(string name, string address, string registered, string registeredDate)> GetInvoiceInfoAsync(string invoiceNumber)
        {
            using var client = new HttpClient();

            string url = $"https://api.excelapi.org/company/invoice_name?id={invoiceNumber}";
            string company = await client.GetStringAsync(url);

            url = $"https://api.excelapi.org/company/invoice_address?id={invoiceNumber}";
            string address = await client.GetStringAsync(url);

            url = $"https://api.excelapi.org/company/invoice_check?id={invoiceNumber}";
            string registered = await client.GetStringAsync(url);

            url = $"https://api.excelapi.org/company/invoice_registrationDate?id={invoiceNumber}";
            string registeredDate = await client.GetStringAsync(url);

            return (company, address, registered, registeredDate);
        }
    }
}
