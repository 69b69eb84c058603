// Stand-in for TextMeshPro (TMPro): the text component, its line info and its option enums. Text is laid out
// plainly: textInfo holds a line for each line of the text, fontSize high, from the top of the text's rect down;
// preferredWidth and preferredHeight are plain values that tests set.
using System.Linq;
using UnityEngine;

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public float characterSpacing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TMP_TextInfo textInfo
        {
            get
            {
                int lines = string.IsNullOrEmpty(text) ? 0 : text.Split('\n').Length;
                float top = rectTransform.rect.yMax;
                return new TMP_TextInfo { lineCount = lines, lineInfo = Enumerable.Range(0, lines).Select(line =>
                    new TMP_LineInfo { ascender = top - line * fontSize, descender = top - (line + 1) * fontSize }).ToArray() };
            }
        }
        public float preferredWidth { get; set; }
        public float preferredHeight { get; set; }
        public Vector2 GetPreferredValues(string text, float width, float height) => new(preferredWidth, preferredHeight);
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_TextInfo
    {
        public int lineCount;
        public TMP_LineInfo[] lineInfo = new TMP_LineInfo[0];
    }

    public struct TMP_LineInfo
    {
        public float ascender;
        public float descender;
    }

    public enum TextAlignmentOptions { Left }

    public enum TextWrappingModes { NoWrap, Normal }
}
