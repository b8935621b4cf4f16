/*
 * Maps each LineCap value to a one-character glyph and a Japanese label for display. LineCapItem
 * exposes both for a bound item, and an unlisted value falls back to the None glyph and label.
 */
namespace PDFNET
{
    public class LineCapItem
    {
        public LineCap Cap { get; set; }
        /// <summary>
        /// Computed on each read, so Icon and Label follow Cap; no change notification is raised.
        /// </summary>
        public string Icon => Cap.ToIcon();
        public string Label => Cap.ToLabel();
    }

    public static class LineCapExtensions
    {
        public static string ToIcon(this LineCap cap)
        {
            return cap switch
            {
                LineCap.None => "―",
                LineCap.OpenArrow => "⪪",
                LineCap.ClosedArrow => "◄",
                LineCap.Round => "●",
                LineCap.Square => "■",
                _ => "―"
            };
        }

        public static string ToLabel(this LineCap cap)
        {
            return cap switch
            {
                LineCap.None => "なし",
                LineCap.OpenArrow => "開き矢印",
                LineCap.ClosedArrow => "閉じ矢印",
                LineCap.Round => "丸",
                LineCap.Square => "四角",
                _ => "なし"
            };
        }
    }
}
