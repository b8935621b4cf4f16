/*
 * Plain data holders with no logic: InvoiceResult carries string fields plus a history list, and
 * each InvoiceHistory entry pairs an update date with a status, both as strings.
 */
using System.Collections.Generic;

namespace PDFNET
{
    public class InvoiceResult
    {
        public string number { get; set; } 
        public string name { get; set; }
        public string kana { get; set; }
        public string address { get; set; }
        public string postCode { get; set; }
        public string registrationDate { get; set; }
        public string updateDate { get; set; }
        public string status { get; set; }
        public string type { get; set; }
        /// <summary>
        /// Nothing initializes this list, so it is null until it is assigned.
        /// </summary>
        public List<InvoiceHistory> history { get; set; }
    }

    public class InvoiceHistory
    {
        public string updateDate { get; set; }
        public string status { get; set; }
    }
}
