/*
 * One seal choice. Display builds its label as type and height×width in mm, and appends the note
 * in parentheses only when the note is non-empty.
 */
namespace PDFNET
{
    public class SealOption
    {
        public string Type { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Note { get; set; }

        public string Display
        {
            get
            {
                if (!string.IsNullOrEmpty(Note))
                    return $"{Type}：{Height}×{Width}mm（{Note}）";
                else
                    return $"{Type}：{Height}×{Width}mm";
            }
        }
    }
}
