using System;
using System.Collections.Generic;
using UnityEngine;

namespace PeakQuickBoard
{
    /// <summary>
    /// Draws the HUD with TextMeshPro on a screen-space overlay canvas when available (clean,
    /// outlined text) and falls back to Unity's legacy IMGUI labels when it isn't.
    /// </summary>
    /// <remarks>
    /// <para>TMP is used through reflection only - no reference to the TextMeshPro
    /// assembly - so the plugin keeps a single build for every game version. The overlay canvas
    /// and its three TMP texts are built once TMP can be found; until then a legacy
    /// <c>GUI.Label</c> stack is drawn instead.</para>
    ///
    /// <para>Assigning <c>TMP_Text.text</c>, re-measuring a string and setting an enum by name all
    /// cost something, and the HUD is drawn from GUI callbacks several times a frame. Everything
    /// here caches on the last value and recomputes only on a real change.</para>
    /// </remarks>
    internal sealed class HudRenderer
    {
        /// <summary>
        /// Three HUD slots. Every index i passed in must be 0 to 2.
        /// </summary>
        private readonly Component[] _texts = new Component[Hud.Count];

        // The text currently set on each TMP text, and the size it measured to. Measuring calls
        // GetPreferredValues, which reformats the string and recalculates the layout, so it's too
        // expensive to do every frame.
        private readonly string[] _lastText = new string[Hud.Count];
        private readonly Vector2[] _lastSize = new Vector2[Hud.Count];
        private float _lastFontSize = -1f;

        // The game's fonts, preferred first, and a cached outlined material per font.
        private readonly List<UnityEngine.Object> _fonts = new List<UnityEngine.Object>();
        private readonly Dictionary<UnityEngine.Object, Material> _materials =
            new Dictionary<UnityEngine.Object, Material>();

        // What each text last got set to, so we never re-set an identical value.
        private readonly bool[] _placedVisible = new bool[Hud.Count];
        private readonly string[] _placedText = new string[Hud.Count];
        private readonly Rect[] _placedRect = new Rect[Hud.Count];
        private readonly bool[] _placedRight = new bool[Hud.Count];
        private readonly bool[] _placedOnce = new bool[Hud.Count];

        private Type _tmpUgui;
        private Type _tmpText;
        private GameObject _canvasGo;
        private bool _failed;
        private string _autoFont;
        private string _appliedKey;   // the font name currently applied (or "<default>")

        public bool UsesTextMeshPro => _canvasGo != null && !_failed;

        /// <summary>
        /// True once the backend is settled: either TMP built, or it has failed for good and the
        /// IMGUI fallback should run this frame. Polled from GUI methods so it works without Update().
        /// </summary>
        public bool Ready => UsesTextMeshPro || TryInit() || _failed;

        /// <summary>Font size in pixels, scaled off a 1080p screen height.</summary>
        private float FontSize => 26f * Mathf.Max(0.5f, Screen.height / 1080f);

        private bool TryInit()
        {
            // Runs at most once to completion. After a failure it never retries, and Ready is
            // still true through _failed, so the IMGUI fallback takes over.
            if (_failed || _canvasGo != null)
                return UsesTextMeshPro;

            try
            {
                _tmpUgui = Reflect.Type("TMPro.TextMeshProUGUI");
                _tmpText = Reflect.Type("TMPro.TMP_Text");
                if (_tmpUgui == null || _tmpText == null)
                    throw new Exception("TextMeshPro not found");

                _canvasGo = new GameObject("PeakQuickBoard_HUD", typeof(RectTransform), typeof(Canvas));
                // Keeps the HUD across scene loads. It is built only once.
                UnityEngine.Object.DontDestroyOnLoad(_canvasGo);
                var canvas = _canvasGo.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Draws above overlay canvases with a lower sorting order.
                canvas.sortingOrder = 100;

                for (var i = 0; i < Hud.Count; i++)
                {
                    var go = new GameObject("Text" + i, typeof(RectTransform));
                    go.transform.SetParent(_canvasGo.transform, false);
                    var rt = (RectTransform)go.transform;
                    // Anchor and pivot both at top-left, so the anchored position is the offset of
                    // the text's top-left corner.
                    rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);   // top-left anchored
                    rt.pivot = new Vector2(0f, 1f);

                    var tmp = go.AddComponent(_tmpUgui);
                    Set(tmp, "raycastTarget", false);
                    Set(tmp, "richText", false);   // we never embed tags - skip TMP's tag parser
                    Set(tmp, "color", Color.white);
                    // Both the enum and the bool wrapping members are set, so wrapping is off
                    // whichever of the two this TMP build has. SetEnum returns quietly when its
                    // member is missing.
                    SetEnum(tmp, "textWrappingMode", "NoWrap");
                    Set(tmp, "enableWordWrapping", false);
                    // Texts start hidden. Place turns them on.
                    go.SetActive(false);
                    _texts[i] = tmp;
                }
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("TextMeshPro HUD unavailable, using basic text: " + e.Message);
                _failed = true;
                // A half-built canvas is destroyed so no stray overlay is left behind. With
                // _failed set, UsesTextMeshPro stays false for good.
                if (_canvasGo != null) UnityEngine.Object.Destroy(_canvasGo);
                _canvasGo = null;
                return false;
            }
        }

        /// <summary>The game's TMP fonts found by the last scan, preferred font first.</summary>
        public IReadOnlyList<UnityEngine.Object> Fonts => _fonts;
        public string AutoFontName => _autoFont;   // the font we landed on automatically
        public UnityEngine.Object CurrentFont { get; private set; }

        /// <summary>
        /// Rescans for the game's TMP fonts. Without <paramref name="force"/> it only scans while
        /// no font has been found yet.
        /// </summary>
        public void RefreshFonts(bool force)
        {
            // Does nothing until the TMP canvas exists.
            if (!UsesTextMeshPro || (!force && _fonts.Count > 0))
                return;
            try
            {
                var fontType = Reflect.Type("TMPro.TMP_FontAsset");
                if (fontType == null)
                    return;

                // How many of the game's texts use each font - ties between fonts resolve towards
                // the one the game actually leans on.
                var usage = new Dictionary<UnityEngine.Object, int>();
                // FindObjectsOfType returns only active scene objects, which is what "in use"
                // means here. Our own texts count once Place makes them visible, hence the skip.
                foreach (var inst in UnityEngine.Object.FindObjectsOfType(_tmpText))
                {
                    // Skip our own text objects.
                    if (Array.IndexOf(_texts, inst) >= 0)
                        continue;
                    var f = Get(inst, "font") as UnityEngine.Object;
                    if (f != null)
                        usage[f] = usage.TryGetValue(f, out var n) ? n + 1 : 1;
                }

                // Every loaded font asset except TMP's default. The preferred font sorts first,
                // then the ones the game uses most, then by name.
                var list = new List<UnityEngine.Object>();
                // FindObjectsOfTypeAll also returns assets that no scene object references, so
                // fonts the game loaded but hasn't shown are listed too.
                foreach (var f in Resources.FindObjectsOfTypeAll(fontType))
                {
                    // Skips the TMP default font and duplicates.
                    if (f == null || IsDefaultFont(f) || list.Contains(f))
                        continue;
                    list.Add(f);
                }
                list.Sort((a, b) =>
                {
                    var pa = IsPreferredFont(a); var pb = IsPreferredFont(b);
                    // true sorts above false, so a preferred font leads whatever the usage counts.
                    if (pa != pb) return pb.CompareTo(pa);   // preferred font first, always
                    int na = usage.TryGetValue(a, out var x) ? x : 0;
                    int nb = usage.TryGetValue(b, out var y) ? y : 0;
                    // Ordinal name order breaks ties, so equal counts give the same order on every
                    // scan.
                    return na == nb ? string.CompareOrdinal(a.name, b.name) : nb.CompareTo(na);
                });

                // Fonts are compared as a set, so a change in usage counts that only reorders the
                // same fonts is not a change: the old order, the auto font and the applied font
                // all stay put.
                bool changed = list.Count != _fonts.Count;
                for (var i = 0; !changed && i < list.Count; i++)
                    changed = !_fonts.Contains(list[i]);
                if (!changed)
                    return;

                _fonts.Clear();
                _fonts.AddRange(list);
                // Null when no game font is loaded.
                _autoFont = _fonts.Count > 0 ? _fonts[0].name : null;
                // Clearing the key defeats the fast path in ApplyFont, so the next call resolves
                // the font again against the new list.
                _appliedKey = null;   // force a fresh application on the next ApplyFont
                var names = new List<string>();
                foreach (var f in _fonts)
                    names.Add($"{f.name} ({(usage.TryGetValue(f, out var n) ? n : 0)} texts)");
                Plugin.Log.LogInfo("Game fonts found: " + (names.Count > 0 ? string.Join(", ", names) : "none"));
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Font scan failed: " + e.Message);
            }
        }

        /// <summary>Keywords of the game's own artwork font - preferred whenever it's loaded.</summary>
        private const string PreferredFont = "DarumaDropOne";
        private string _lastWanted;   // the user selection this pass; re-resolve only when it changes

        private static bool IsPreferredFont(UnityEngine.Object f) =>
            f.name.IndexOf(PreferredFont, StringComparison.OrdinalIgnoreCase) >= 0;

        private static bool IsDefaultFont(UnityEngine.Object f) =>
            f.name.IndexOf("LiberationSans", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Applies a font to every HUD text. <paramref name="wanted"/> is the user's explicit choice
        /// (a font asset name, or "" for the automatic pick). Re-applies only when the result changes.
        /// </summary>
        public void ApplyFont(string wanted)
        {
            if (!UsesTextMeshPro)
                return;
            // Fast path: a font is applied and the user selection is unchanged - nothing to do.
            // The assignments below swap fonts and materials on every HUD text, so they must only
            // run when the font actually changes.
            if (_appliedKey != null && wanted == _lastWanted)
                return;
            _lastWanted = wanted;

            UnityEngine.Object font = null;
            // Explicit choice wins; otherwise the first font of the sorted list.
            if (!string.IsNullOrEmpty(wanted))
                font = _fonts.Find(f => f != null && f.name == wanted);
            if (font == null && _fonts.Count > 0)
                font = _fonts[0];

            var key = font != null ? font.name : "<default>";
            // Different selections that resolve to the same font, such as "" and the first font's
            // own name, do not re-apply.
            if (key == _appliedKey)
                return;
            _appliedKey = key;
            CurrentFont = font;
            try
            {
                foreach (var t in _texts)
                {
                    // The font asset plus a black-outline material. Material matters: TMP's
                    // instance material defaults to zero outline, so setting the font alone
                    // leaves the text outline-less.
                    if (font != null)
                        Set(t, "font", font);
                    // The font's own material, else the material the text already has.
                    var srcMat = (font != null ? Get(font, "material") : null) as Material
                                 ?? Get(t, "fontSharedMaterial") as Material;
                    // Cache key: the font asset, or the text's shared material when there is no
                    // font, so each source gets one outlined copy.
                    var source = font != null ? font : srcMat;
                    var mat = OutlinedMaterial(source, srcMat);
                    if (mat != null)
                        Set(t, "fontSharedMaterial", mat);
                }
                // Force a re-measure/redraw with the new font.
                Array.Clear(_lastText, 0, _lastText.Length);
                Plugin.Log.LogInfo(font != null
                    ? "HUD font: " + font.name
                    : "HUD font: TextMeshPro default (no game font found yet)");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not apply the HUD font: " + e.Message);
            }

        }

        /// <summary>
        /// Returns the cached outline material for a font, building it once. Cached by source object
        /// (or shared-material instance), so the material copy is made only once per font.
        /// </summary>
        private Material OutlinedMaterial(UnityEngine.Object key, Material source)
        {
            if (key == null || source == null)
                return null;
            // The null check catches a cached material that Unity has destroyed, so it gets
            // rebuilt instead of returned.
            if (_materials.TryGetValue(key, out var cached) && cached != null)
                return cached;

            var m = new Material(source);                  // private copy - never recolour PEAK's own UI
            m.name = source.name + " (PeakQuickBoard HUD)";
            // Outline and underlay apply only when the shader has those properties. Otherwise the
            // plain copy is still cached, so the check runs once per key.
            if (m.HasProperty("_OutlineWidth"))
            {
                m.EnableKeyword("OUTLINE_ON");
                m.SetFloat("_OutlineWidth", 0.2f);
                m.SetColor("_OutlineColor", Color.black);
                if (m.HasProperty("_FaceDilate"))
                    m.SetFloat("_FaceDilate", 0.1f);
            }
            // An underlay (the material's own drop shadow) behind the text.
            if (m.HasProperty("_UnderlayColor"))
            {
                m.EnableKeyword("UNDERLAY_ON");
                m.SetColor("_UnderlayColor", new Color(0f, 0f, 0f, 0.55f));
                m.SetFloat("_UnderlayOffsetX", 0.5f);
                m.SetFloat("_UnderlayOffsetY", -0.5f);
                if (m.HasProperty("_UnderlayDilate"))
                    m.SetFloat("_UnderlayDilate", 0.2f);
                if (m.HasProperty("_UnderlaySoftness"))
                    m.SetFloat("_UnderlaySoftness", 0.4f);
            }
            _materials[key] = m;
            return m;
        }

        /// <summary>
        /// Pixel size of a line. Reuses the last result until either the text or the font size
        /// changes - <c>GetPreferredValues</c> re-runs TMP's whole layout calculation.
        /// </summary>
        public Vector2 Measure(int i, string text)
        {
            if (string.IsNullOrEmpty(text))
                return Vector2.zero;

            if (UsesTextMeshPro)
            {
                var size = FontSize;
                // Approximately ignores float noise, so only a real screen-height change resets
                // the size. 1440 px gives 26 × 1.333 ≈ 34.7; anything below 540 px clamps to 13.
                if (!Mathf.Approximately(size, _lastFontSize))
                {
                    _lastFontSize = size;
                    foreach (var t in _texts)
                        Set(t, "fontSize", size);
                    // Every text shares the new size, so every cached measurement goes.
                    Array.Clear(_lastText, 0, _lastText.Length);   // size changed, measurements are stale
                }
                if (_lastText[i] == text)
                    return _lastSize[i];

                try
                {
                    var preferred = (Vector2)Reflect.Method(_tmpText, "GetPreferredValues", new[] { typeof(string) })
                        .Invoke(_texts[i], new object[] { text });
                    // A non-positive result is replaced by an estimate: 10 characters at size 26
                    // gives 143 × 31.2.
                    if (preferred.x <= 0f || preferred.y <= 0f)
                        preferred = new Vector2(text.Length * size * 0.55f, size * 1.2f);
                    _lastText[i] = text;
                    // Rounded up plus 2 px of slack on the width: 120.3 × 30.2 becomes 123 × 31.
                    _lastSize[i] = new Vector2(Mathf.Ceil(preferred.x) + 2f, Mathf.Ceil(preferred.y));
                    return _lastSize[i];
                }
                catch
                {
                    // The estimate is not cached, so the next call tries the real measurement
                    // again.
                    return new Vector2(text.Length * size * 0.55f, size * 1.2f);
                }
            }

            EnsureFallbackStyle();
            var fb = _fallbackStyle.CalcSize(new GUIContent(text));
            return new Vector2(fb.x + 2f, fb.y + 2f);
        }

        /// <summary>
        /// Positions and texts one HUD text element - but only sets <c>TMP_Text.text</c> when the
        /// text itself changes, and only moves the rect when the position does.
        /// </summary>
        public void Place(int i, bool visible, string text, Rect rect, bool alignRight)
        {
            if (!UsesTextMeshPro)
                return;
            var c = _texts[i];

            // Visibility is tracked here so SetActive only runs on a change.
            if (!_placedOnce[i] || _placedVisible[i] != visible)
            {
                // _placedOnce is false on the first call, so the first call always sets activity,
                // text, alignment and rect.
                c.gameObject.SetActive(visible);
                _placedVisible[i] = visible;
            }
            if (!visible)
            {
                // A hidden element leaves its text and rect untouched.
                _placedOnce[i] = true;
                return;
            }

            if (!_placedOnce[i] || _placedText[i] != text)
            {
                Set(c, "text", text);
                _placedText[i] = text;
            }

            if (!_placedOnce[i] || _placedRight[i] != alignRight)
            {
                SetEnum(c, "alignment", alignRight ? "TopRight" : "TopLeft");
                _placedRight[i] = alignRight;
            }

            if (!_placedOnce[i] || _placedRect[i] != rect)
            {
                var rt = (RectTransform)c.transform;
                // IMGUI rects measure y downwards from the top-left, while the anchored position
                // measures y upwards from the top-left anchor, so y is negated: rect.y 40 becomes
                // -40.
                rt.anchoredPosition = new Vector2(rect.x, -rect.y);
                rt.sizeDelta = rect.size;
                _placedRect[i] = rect;
            }
            _placedOnce[i] = true;
        }

        // ---- Legacy IMGUI fallback (only while TMP isn't available) -------------------

        private GUIStyle _fallbackStyle;

        private void EnsureFallbackStyle()
        {
            if (_fallbackStyle != null)
                return;
            // GUI.skin can only be read inside a GUI callback. The size is fixed at the first
            // call: 18 at 1080 px, 12 at 720 px, never below 9.
            _fallbackStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(18f * Mathf.Max(0.5f, Screen.height / 1080f)),
                fontStyle = FontStyle.Bold,
                wordWrap = false
            };
        }

        /// <summary>Black outline + text in one pass - used only before TMP is ready.</summary>
        public void DrawFallback(string text, Rect rect, bool alignRight)
        {
            EnsureFallbackStyle();
            // The style is shared, so alignment is set on every call.
            _fallbackStyle.alignment = alignRight ? TextAnchor.UpperRight : TextAnchor.UpperLeft;
            var content = new GUIContent(text);

            _fallbackStyle.normal.textColor = Color.black;
            // Eight copies offset by 1.5 px draw the black outline. The white pass must come
            // after, because later labels draw on top.
            for (var x = -1; x <= 1; x++)
                for (var y = -1; y <= 1; y++)
                    if (x != 0 || y != 0)
                        GUI.Label(new Rect(rect.x + x * 1.5f, rect.y + y * 1.5f, rect.width, rect.height),
                            content, _fallbackStyle);

            _fallbackStyle.normal.textColor = Color.white;
            GUI.Label(rect, content, _fallbackStyle);
        }

        // ---- Reflection helpers --------------------------------------------------------

        private static object Get(object o, string name) => Reflect.Get(o, name);

        private static void Set(object o, string name, object value) => Reflect.Set(o, name, value);

        /// <summary>
        /// Parsed enum values by type and member name, so SetEnum parses each name only once.
        /// </summary>
        private static readonly Dictionary<string, object> EnumCache = new Dictionary<string, object>();

        internal static void SetEnum(object o, string name, string value)
        {
            try
            {
                var enumType = Reflect.MemberType(o.GetType(), name);
                if (enumType == null || !enumType.IsEnum)
                    return;

                var key = enumType.FullName + "." + value;
                if (!EnumCache.TryGetValue(key, out var e))
                    EnumCache[key] = e = Enum.IsDefined(enumType, value) ? Enum.Parse(enumType, value) : null;
                if (e != null)
                    Reflect.Set(o, name, e);
            }
            catch { }
        }
    }
}
