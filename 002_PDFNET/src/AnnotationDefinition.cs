namespace PDFNET
{
    /// <summary>
    /// annotation.json (Worker の merge が書く): {"annotations":[{ "Page": …, … }]}。
    /// </summary>
    public class AnnotationDefinition
    {
        public List<AnnotationItem> annotations { get; set; } = new List<AnnotationItem>();
    }

    /// <summary>
    /// 注釈1件。項目は Worker の AnnotationInfo と同じ (Newtonsoft は名前の大小文字を区別しない)。
    /// </summary>
    public class AnnotationItem
    {
        public int page { get; set; }
        public string? AnnotationType { get; set; }
        public AnnotationRect? RectObj { get; set; }
        public string? LinkType { get; set; }
        public string? Target { get; set; }
        public string? Contents { get; set; }
        public long? ColorARGB { get; set; }
        public float? Opacity { get; set; }
        public string? RawSubtype { get; set; }

        /// <summary>
        /// PDF ポイント単位の矩形。
        /// </summary>
        public class AnnotationRect
        {
            public float x1 { get; set; }
            public float y1 { get; set; }
            public float x2 { get; set; }
            public float y2 { get; set; }
        }
    }

    /// <summary>
    /// acroform.json (Worker の merge が書く): {"fields":[{ "Page": …, … }]}。
    /// </summary>
    public class AcroFormDefinition
    {
        public List<AcroField> fields { get; set; } = new List<AcroField>();
    }

    public class AcroField
    {
        public int page { get; set; }
    }
}
