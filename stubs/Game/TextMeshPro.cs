// Stand-in for TextMeshPro (TMPro): texts keep what is set on them; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public sealed class TMP_FontAsset : Object { }
    public enum TextOverflowModes { Overflow, Ellipsis }
    public enum TextAlignmentOptions { Left, Center }
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 18f, fontSizeMin, fontSizeMax, outlineWidth;
        public bool richText = true, enableAutoSizing;
        public TextOverflowModes overflowMode;
        public TextAlignmentOptions alignment;
        public Color32 outlineColor;
    }
    public sealed class TextMeshProUGUI : TMP_Text { }
    public sealed class TextMeshPro : TMP_Text { }
}

namespace UnityEngine
{
    public struct Color32
    {
        public byte r, g, b, a;
        /// <summary>
        /// Channels are cast, which truncates and does not clamp; Unity clamps each to 0..1 and
        /// rounds.
        /// </summary>
        public static implicit operator Color32(Color c) => new Color32 { r = (byte)(c.r * 255), g = (byte)(c.g * 255), b = (byte)(c.b * 255), a = (byte)(c.a * 255) };
    }
}
