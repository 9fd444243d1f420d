/*
 * Stand-in for TextMeshPro (TMPro), which can't be had here: a text graphic that keeps its text
 * and style. Nothing is rendered.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshProUGUI : Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping, richText;
    }

    public class TMP_FontAsset : ScriptableObject { }

    public enum TextAlignmentOptions { Top }
}
