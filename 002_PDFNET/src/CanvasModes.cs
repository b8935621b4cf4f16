namespace PDFNET
{
    /// <summary>
    /// キャンバスの操作モード。None (既定) は選択・キャンセル。名前は XAML の ConverterParameter でも使う。
    /// </summary>
    public enum CanvasMode
    {
        None,
        Select,
        Stamp,
        DrawText,
        DrawRectangle,
        DrawEllipse,
        Line,
        PolyLine
    }

    /// <summary>
    /// ページの拡大縮小: Fixed は Zoom のまま、ShortSide / LongSide はビューに合わせる。
    /// </summary>
    public enum ScaleMode
    {
        Fixed,
        ShortSide,
        LongSide
    }

    /// <summary>
    /// 線の端の形。名前は URL 列 ("StartArrow:…,EndArrow:…") に文字列で保存される。
    /// </summary>
    public enum LineCap
    {
        None,
        OpenArrow,
        ClosedArrow,
        Round,
        Square
    }
}
