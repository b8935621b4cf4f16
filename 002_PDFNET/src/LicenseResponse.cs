/*
 * Plain data classes that JSON from the license and payment services is deserialized into. Each
 * property name equals its lower-case JSON key, so no mapping attributes are needed.
 */
namespace PDFNET
{
    // ライセンスサーバー・購入の応答 (JSON のキーは小文字のまま)

    public class LicenseResponse
    {
        public bool success { get; set; }
        public string? message { get; set; }
    }

    public class QRCodeResponse
    {
        public bool success { get; set; }
        public string? merchantPaymentId { get; set; }
        public string? url { get; set; }
        public string? error { get; set; }
    }

    public class PayStatusResponse
    {
        public string? status { get; set; }
    }
}
