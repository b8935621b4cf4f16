/*
 * Implements an about and license window. It shows the file version, and it registers or releases
 * a license key through web requests that carry the key and this machine's name. Registration
 * writes the key to the per-PC license file, clears the bound FreeLicense flag and associates the
 * .pdfnet extension with this executable for the current user. Release sets the flag back and
 * removes that association. A purchase flow fetches a payment page URL, opens it, and polls a
 * status request every five seconds. When the payment completes, it stores the payment id as the
 * key and raises the register button's click, so the normal registration path runs.
 */
using BarcodeStandard;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static System.Net.WebRequestMethods;
using SkiaSharp;
namespace PDFNET
{
    /// <summary>
    /// aboutwindow.xaml の相互作用ロジック
    /// </summary>
    public partial class aboutWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// This is the assembly metadata version. FileVersion instead reads the version resource of
        /// the running executable, and Window_Loaded shows that one.
        /// </summary>
        public string AppVersion => Assembly.GetExecutingAssembly().GetName().Version.ToString();
        public string FileVersion => FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).FileVersion;

        #region PropertyChangedイベント
        /// <summary>プロパティ変更イベント。PropertyChangedEventHandlerデリゲートが実行される。</summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// [ システム ] プロパティ変更イベント。指定したプロパティにバインディングしているControlに通知する。
        /// </summary>
        /// <param name="name"></param>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region FreeLicense変更通知プロパティ

        /// <summary>
        /// XAML binds to this through the DataContext that Window_Loaded sets. The setter raises
        /// PropertyChanged on every assignment, even when the value does not change.
        /// </summary>
        public bool FreeLicense
        {
            get { return _freeLicense; }
            set
            {
                _freeLicense = value;
                OnPropertyChanged("FreeLicense");
            }
        }
        /// <summary>
        /// Starts as true, and the constructor then replaces it with the caller's value.
        /// </summary>
        private bool _freeLicense = true;

        #endregion

        public aboutWindow(bool bFreeLicense)
        {
            InitializeComponent();
            FreeLicense = bFreeLicense;
        }
        private void button_gohome_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute must be true for a URL to open in the default browser on .NET Core
            // and later.
            System.Diagnostics.Process.Start(new ProcessStartInfo { FileName = "https://vendor.example/pdfnet/", UseShellExecute = true });
        }

        private void button_OK_Click(object sender, RoutedEventArgs e)
        {
            Window window = GetWindow(this);
            window?.Close();
        }

        /// <summary>
        /// Sends the entered key and the machine name as escaped query parameters. The reply's
        /// success flag decides whether the key is saved and the association created.
        /// </summary>
        private async void button_regist_Click(object sender, RoutedEventArgs e)
        {
            string lk = textbox_License.Text;
            // An empty box sends no request and changes nothing.
            if (!string.IsNullOrEmpty(lk))
            {
                List<string> LKs = new();
                int count = LKs.Count();
                HttpClient client = new();
                string pcname = Environment.MachineName;
                var apiResponse = JsonSerializer.Deserialize<LicenseResponse>(await client.GetStringAsync("https://vendor.example/app/regist.php?id=" + Uri.EscapeDataString(textbox_License.Text) + "&pcname=" + Uri.EscapeDataString(pcname)));

                if (apiResponse.success)
                {
                    System.Diagnostics.Trace.WriteLine("REGIST完了！");
                    // Passing false overwrites the file, so the license file holds only this key
                    // on its single line.
                    using (StreamWriter writer = new StreamWriter(Config.pclicense_path, false))
                    {
                        writer.WriteLine(lk);
                    }
                    LKs.Add(lk);
                    FreeLicense = false;

                    MessageBox.Show(this, "ライセンス登録完了！");
                    // The association is created only after a successful registration, and
                    // button_clear_Click removes it again.
                    FileAssociation.RegisterPdfNet();
                }
                else
                {
                    MessageBox.Show(this, apiResponse.message);
                }
            }
        }

        /// <summary>
        /// If the box is empty, the key to release comes from the first line of the per-PC license
        /// file. If that file does not exist, it comes from Config.license_path instead. A key
        /// typed in the box is sent as typed.
        /// </summary>
        private async void button_clear_Click(object sender, RoutedEventArgs e)
        {
            if (textbox_License.Text.Length == 0)
            {
                if (System.IO.File.Exists(Config.pclicense_path))
                {
                    using (StreamReader reader = new StreamReader(Config.pclicense_path, true))
                    {
                        string line;
                        // The break after the first line means at most one line is read, and an
                        // empty file leaves the box empty.
                        while ((line = reader.ReadLine()) != null)
                        {
                            string text = line;
                            textbox_License.Text = text;
                            break;
                        }
                    }
                }
                else if (System.IO.File.Exists(Config.license_path))
                {
                    using (StreamReader reader = new StreamReader(Config.license_path, true))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            string text = line;
                            textbox_License.Text = text;
                            break;
                        }
                    }
                }
            }

            // Any exception from the request or the JSON parsing, such as a network error or a
            // non-JSON body, ends in one generic failure message.
            try
            {
                HttpClient client = new();
                string pcname = Environment.MachineName;
                var apiResponse = JsonSerializer.Deserialize<LicenseResponse>(await client.GetStringAsync("https://vendor.example/app/unregist.php?id=" + Uri.EscapeDataString(textbox_License.Text) + "&pcname=" + Uri.EscapeDataString(pcname)));

                if (apiResponse.success)
                {
                    System.Diagnostics.Trace.WriteLine("UNREGIST完了！");

                    // The flag returns to true and the association is removed, but the license
                    // file on disk stays in place.
                    FreeLicense = true;
                    FileAssociation.UnregisterPdfNet();

                    MessageBox.Show("ライセンス登録を削除しました。\n他のPCでこのライセンスを使用できます。");
                }
                else
                    MessageBox.Show(apiResponse.message);
            }
            catch (Exception)
            {
                MessageBox.Show("UNREGISTに失敗しました");
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Setting DataContext here lets the FreeLicense binding read its current value once
            // the window has loaded.
            DataContext = this;
            textbox_ver.Text = FileVersion;
            // 文章を設定
            textbox_about.Text = "本アプリの AI-OCR 処理は Microsoft Azure Document Intelligence を利用しています。" +
                "\r\n" +
                "入力データは Microsoft により厳重に管理され、第三者に提供されることはありません。" +
                "\r\nデータ保護とプライバシーについてはこちら" +
                "\r\nhttps://www.microsoft.com/en-in/trust-center/privacy" +
                "\r\n";

        }

        // (4-2-1) HMAC-SHA256署名の生成
        static string GenerateSignature_BASE64(string method, string path, string body, string timestamp, string apiSecret)
        {
            // The message is the method, path, body and timestamp joined with no separators. In
            // this variant apiSecret is Base64 and is decoded to form the key, so a secret that is
            // not Base64 throws FormatException.
            string message = method + path + body + timestamp;
            using var hmac = new System.Security.Cryptography.HMACSHA256(Convert.FromBase64String(apiSecret));
            byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
            return Convert.ToBase64String(hash);
        }
        static string GenerateSignature(string method, string path, string body, string timestamp, string apiSecret)
        {
            // Builds the same message as GenerateSignature_BASE64, but the key here is the UTF-8
            // bytes of apiSecret exactly as written.
            string message = method + path + body + timestamp;
            using var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(apiSecret));
            byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
            return Convert.ToBase64String(hash);
        }
        /// <summary>
        /// Builds and posts a signed request to a payment sandbox. The text to sign is the method,
        /// path, body, timestamp, a random nonce and the body's Base64 SHA-256 hash. That text is
        /// signed with HMAC-SHA256 using the Base64-decoded secret. The Authorization header then
        /// carries the key, signature, nonce, timestamp and hash, in that order.
        /// </summary>
        static async Task SANDBOX()
        {
            string apiKey = "YOUR_API_KEY";
            string apiSecret = "YOUR_API_SECRET";
            string merchantId = "YOUR_MERCHANT_ID";
            var method = "POST";
            var path = "/v2/codes";
            long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Guid format "N" gives 32 hex digits without hyphens, which serve as the nonce.
            string nonce = Guid.NewGuid().ToString("N");

            // requestedAt reuses the timestamp that is also signed and sent in the header, so the
            // body and the header carry the same seconds value.
            string body = "{\"amount\":1000,\"codeType\":\"ORDER_QR\",\"merchantPaymentId\":\"test123\",\"orderDescription\":\"\",\"requestedAt\":" + timestamp + "}";

            // SHA256 コンテンツハッシュ（Base64）
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            string contentHash = Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(body)));

            // 署名対象文字列生成
            string signatureInput = method + path + body + timestamp + nonce + contentHash;

            // Base64デコードしてからHMAC-SHA256署名生成
            byte[] keyBytes = Convert.FromBase64String(apiSecret);
            using var hmac = new System.Security.Cryptography.HMACSHA256(keyBytes);
            string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signatureInput)));

            // Authorization ヘッダ
            string auth = $"hmac OPA-Auth:{apiKey}:{signature}:{nonce}:{timestamp}:{contentHash}";

            using var client = new HttpClient();
            client.DefaultRequestHeaders.Add("Authorization", auth);
            client.DefaultRequestHeaders.Add("X-ASSUME-MERCHANT", merchantId);
            var content = new StringContent(body, Encoding.UTF8, "application/json");
            var response = await client.PostAsync("https://stg-api.sandbox.paypay.ne.jp/v2/codes", content);
            string json = await response.Content.ReadAsStringAsync();
        }

        // PayPay QRコード生成ボタン
        private async void paypayQR_Click(object sender, RoutedEventArgs e)
        {
            // 商品用QRコード生成
            var apiUrl = "https://vendor.example/app/makeqr.php";

            HttpClient client = new();
            string jsonText = await client.GetStringAsync(apiUrl);
            // The response is judged by its first non-space character. A body that starts with
            // anything other than { or [ is treated as an error page.
            string trimmed = jsonText.TrimStart();

            // JSONかHTMLかを判定
            if (trimmed.StartsWith("{") || trimmed.StartsWith("["))
            {
                // A body that looks like JSON but fails to parse is reported the same way as a
                // non-JSON body.
                try
                {
                    var json = JsonSerializer.Deserialize<QRCodeResponse>(jsonText);
                    if (json.success)
                    {
                        string merchantPaymentId = json.merchantPaymentId;
                        string Url = json.url;
                        // Only an absolute http or https URL is handed to the shell, so no other
                        // scheme is ever launched. Polling starts whether or not the page opened.
                        if (Uri.TryCreate(Url, UriKind.Absolute, out Uri? qrUri) &&
                            (qrUri.Scheme == Uri.UriSchemeHttp || qrUri.Scheme == Uri.UriSchemeHttps))
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = qrUri.AbsoluteUri,
                                UseShellExecute = true,
                                WindowStyle = ProcessWindowStyle.Maximized
                            });
                        }

                        // Moves this window to the bottom-left of the work area: 50 pixels in from
                        // the left, with its bottom edge on the work area's bottom edge.
                        var desktop = SystemParameters.WorkArea; // タスクバーを除いた表示領域
                        this.Left = desktop.Left + 50; // 左から50px右
                        this.Top = desktop.Bottom - this.Height;  // 下端から       
                        // Called without await, so the click handler returns while polling
                        // continues in the background.
                        StartPollingAsync(merchantPaymentId);
                    }
                    else
                    {
                        MessageBox.Show(json.error);
                    }
                }
                catch (Exception ex)
                {
                    HandleHtmlResponse(trimmed);
                }
            }
            else
            {
                HandleHtmlResponse(trimmed);
            }
        }
        private void HandleHtmlResponse(string html)
        {
            System.Windows.MessageBox.Show("QRコードを取得できませんでした。\n", "QR取得エラー");
        }
        bool IsJson(string text)
        {
            // A text counts as JSON only if, after trimming, it starts and ends with a matching
            // pair of braces or brackets. For example, " {"a":1} " passes, while an HTML page does
            // not.
            text = text.Trim();
            return (text.StartsWith("{") && text.EndsWith("}")) ||
                   (text.StartsWith("[") && text.EndsWith("]"));
        }
        // 非同期ポーリング処理
        private async void StartPollingAsync(string merchantPaymentId)
        {
            // 非同期ポーリング開始
            string url = "https://vendor.example/app/checkstatus.php?id=" + Uri.EscapeDataString(merchantPaymentId ?? string.Empty);
            // The loop runs on a thread-pool thread, so every UI access inside it goes through
            // Dispatcher.Invoke.
            await Task.Run(async () =>
            {
                while (true)
                {
                    // Each pass creates a new HttpClient and requests the URL twice. The string
                    // body is what gets checked and parsed, while the second GetAsync supplies
                    // only the status code.
                    using var client = new HttpClient();
                    var response = await client.GetStringAsync(url);
                    // A non-JSON reply is taken to mean the code has expired, and the loop ends
                    // after one message.
                    if (!IsJson(response))
                    {
                        Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show("QRコードの有効期限が切れました。再生成してください。");
                        });
                        break;
                    }

                    var res = await client.GetAsync(url);
                    if (!res.IsSuccessStatusCode)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show($"通信エラー: {res.StatusCode}");
                        });
                        // continue returns to the top of the loop without the five-second wait
                        // below.
                        continue; // リトライも可
                    }
                    var json = JsonSerializer.Deserialize<PayStatusResponse>(response);
                    var status = json.status;

                    // Any status other than COMPLETED falls through to the delay and another poll.
                    if (status == "COMPLETED")
                    {
                        Dispatcher.Invoke(() =>
                        {
                            // On completion the payment id becomes the license key. It is put in
                            // the box and written to the license file, and then the raised Click
                            // makes button_regist_Click send the key to the server and write the
                            // file again.
                            textbox_License.Text = merchantPaymentId;
                            if (merchantPaymentId.Length != 0)
                            {
                                // ライセンスを永続保存
                                using (StreamWriter writer = new StreamWriter(Config.pclicense_path, false))
                                {
                                    writer.WriteLine(merchantPaymentId);
                                    writer.Close();
                                }
                            }
                            button_regist.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

                        });
                        break;
                    }

                    // Polls every 5000 ms with no count limit. The loop stops only on completion,
                    // on a non-JSON reply, or when an exception leaves the task.
                    await Task.Delay(5000); // 5秒ごと確認
                }
            });
        }

        private void CloseQr_Click(object sender, RoutedEventArgs e)
        {
            // Only hides the QR overlay; polling that has already started is not stopped.
            this.QrOverlay.Visibility = System.Windows.Visibility.Collapsed;
        }
    }
    /// <summary>
    /// Status, plus the code's details in Data: its id, page URL and expiry value.
    /// </summary>
    public class PayPayResponse
    {
        public string Status { get; set; }
        public PayPayData Data { get; set; }
    }

    public class PayPayData
    {
        public string CodeId { get; set; }
        public string Url { get; set; }
        public long ExpiryDate { get; set; }
    }

    /// <summary>
    /// Shape of an error reply, with a status, an error code and a message.
    /// </summary>
    public class PayPayErrorResponse
    {
        public string Status { get; set; }
        public string Code { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// Writes and removes file-type keys under HKEY_CURRENT_USER\Software\Classes. These keys need
    /// no administrator rights and affect only the current user.
    /// </summary>
    public static class FileAssociation
    {
        public static void RegisterPdfNet()
        {
            string extension = ".pdfnet";
            string progId = "DalneVik.PdfNetFile";
            // Uses the running executable's path, so the association points at wherever the app is
            // currently run from.
            string exePath = Process.GetCurrentProcess().MainModule.FileName;

            // CreateSubKey opens a key that already exists, so calling this again overwrites the
            // same values.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + extension))
            {
                key.SetValue("", progId);
            }

            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId))
            {
                key.SetValue("", "PDFNet Document");
            }

            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + progId + @"\shell\open\command"))
            {
                // The open command passes the opened file as "%1". Quoting both parts keeps paths
                // with spaces as single arguments.
                key.SetValue("", $"\"{exePath}\" \"%1\"");
            }
        }
        /// <summary>
        /// Deletes both key trees that RegisterPdfNet wrote. Passing false means a missing key
        /// raises no exception, and any other error is swallowed, so one failure does not block the
        /// other deletion.
        /// </summary>
        public static void UnregisterPdfNet()
        {
            string extension = ".pdfnet";
            string progId = "DalneVik.PdfNetFile";

            try
            {
                // 拡張子の登録を削除
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + extension, false);
            }
            catch
            {
                // 失敗しても無視
            }

            try
            {
                // ProgIDの登録を削除
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\" + progId, false);
            }
            catch
            {
                // 失敗しても無視
            }
        }
    }
}
