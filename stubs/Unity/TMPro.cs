// Stand-in for TextMesh Pro's TMPro types (text is kept, not laid out or drawn).
using System;
namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, Center, MidlineLeft, MidlineRight, BottomRight }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_FontAsset : UnityEngine.Object { }

    /// <summary>
    /// Text and style are only stored here; TextMesh Pro also lays out and draws them.
    /// </summary>
    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset? font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool richText { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public float characterSpacing { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
