// Stand-in for TextMeshPro: texts and font assets with their materials. Texts are measured from
// their string and font size (half the size a character, 1.2 times the size a line); nothing is rendered.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516 }
    public enum TextWrappingModes { NoWrap = 0, Normal = 1 }

    public class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset { }

    public static class TMP_Settings
    {
        static TMP_FontAsset _default;
        /// <summary>The font asset that ships with TextMeshPro, used by texts that set none.</summary>
        public static TMP_FontAsset defaultFontAsset => _default != null ? _default : _default = new TMP_FontAsset
        {
            name = "LiberationSans SDF",
            material = new Material("LiberationSans SDF Material", "_FaceDilate", "_OutlineWidth", "_OutlineColor", "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness")
        };
    }

    public abstract class TMP_Text : Graphic
    {
        TMP_FontAsset _font;
        Material _material;

        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public TMP_FontAsset font
        {
            get => _font != null ? _font : _font = TMP_Settings.defaultFontAsset;
            set { _font = value; _material = value?.material; }
        }

        public Material fontSharedMaterial
        {
            get => _material ?? font.material;
            set => _material = value;
        }

        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, 0f, 0f);

        /// <summary>With wrapping on and a width, words go to the next line past that width.</summary>
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            float charW = fontSize * 0.5f;
            var lines = new List<string>();
            foreach (string para in text.Split('\n'))
            {
                if (textWrappingMode == TextWrappingModes.NoWrap || width <= 0f) { lines.Add(para); continue; }
                string line = "";
                foreach (string word in para.Split(' '))
                {
                    string tried = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && tried.Length * charW > width) { lines.Add(line); line = word; }
                    else line = tried;
                }
                lines.Add(line);
            }
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * charW, lines.Count * fontSize * 1.2f);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
