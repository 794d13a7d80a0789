// Stand-in for the HUD text label (TextMeshPro) that MessageHud.m_messageCenterText holds, and its
// font asset. Nothing is drawn: the label prints what a person would see each time it is shown or hidden.
using System;
using System.Globalization;
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1 }

    // A font asset with no glyphs: the art itself is a blank placeholder.
    public sealed class TMP_FontAsset : UnityEngine.Object { }

    public sealed class TextMeshProUGUI : Component
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool richText { get; set; } = true;
        public bool raycastTarget { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public Color color { get; set; } = Color.white;
        public float alpha { get; set; } = 1f;
        public Color outlineColor { get; set; }
        public float outlineWidth { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TMP_FontAsset font { get; set; }
        public FontStyles fontStyle { get; set; }

        internal override void OnActiveChanged(bool active)
        {
            Console.WriteLine(active
                ? string.Format(CultureInfo.InvariantCulture, "[HUD] shown: \"{0}\" (font {1}, size {2}, colour {3})", text, font?.name ?? "default", fontSize, color)
                : "[HUD] hidden: \"" + text + "\"");
        }
    }
}
