using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace PeakQuickBoard;

/// <summary>
/// Small immediate-style UI over its own screen-space overlay canvas, for the mod menu. Everything
/// drawn between <see cref="Begin"/> and <see cref="End"/> shows; each call takes the next pooled
/// element, so the same objects are reused from frame to frame and the ones left over are hidden.
/// Rects and the mouse are in top-left, y-down pixels, like IMGUI. Texts are TextMeshPro, reached
/// through reflection as in <see cref="HudRenderer"/>.
/// </summary>
internal sealed class UiKit
{
    // Palette : bandeau en bois sur une page de papier, encre sombre
    public static readonly Color Dim = new(0f, 0f, 0f, 0.55f);
    public static readonly Color Paper = new(0.96f, 0.92f, 0.83f);
    public static readonly Color PaperDark = new(0.84f, 0.77f, 0.64f);
    public static readonly Color Wood = new(0.55f, 0.35f, 0.19f);
    public static readonly Color WoodDark = new(0.36f, 0.22f, 0.11f);
    public static readonly Color Cream = new(1f, 0.95f, 0.85f);
    public static readonly Color Ink = new(0.20f, 0.14f, 0.09f);
    public static readonly Color InkSoft = new(0.42f, 0.34f, 0.26f);
    public static readonly Color Accent = new(0.80f, 0.40f, 0.12f);
    public static readonly Color Warn = new(0.78f, 0.16f, 0.10f);

    // One pooled element: a box and a text, only one of them shown per call.
    private sealed class Slot
    {
        public Image Box;
        public Component Text;
    }

    private readonly List<Slot> _slots = new();
    private int _used;
    private GameObject _canvasGo;
    private Type _tmpUgui;
    private MethodInfo _preferredLine, _preferredWrapped;   // TMP_Text.GetPreferredValues overloads
    private bool _failed;
    private Sprite _rounded, _roundedRing, _squareRing;
    private UnityEngine.Object _font;
    private Component _measurer;
    private int _activeSlider;

    /// <summary>The canvas and its TMP texts can be made; false when TextMeshPro is missing.</summary>
    public bool Ready => _canvasGo != null || TryInit();

    /// <summary>Scale from the screen height, 1 at 1080 px, like the HUD.</summary>
    public float S => Mathf.Max(0.5f, Screen.height / 1080f);

    public Vector2 Mouse => new(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
    public bool Held => Input.GetMouseButton(0);
    public bool Clicked(Rect r) => Input.GetMouseButtonDown(0) && r.Contains(Mouse);

    private bool TryInit()
    {
        if (_failed) return false;
        _tmpUgui = Reflect.Type("TMPro.TextMeshProUGUI");
        Type tmpText = Reflect.Type("TMPro.TMP_Text");
        _preferredLine = Reflect.Method(tmpText, "GetPreferredValues", new[] { typeof(string) });
        _preferredWrapped = Reflect.Method(tmpText, "GetPreferredValues", new[] { typeof(string), typeof(float), typeof(float) });
        if (_tmpUgui == null || _preferredLine == null || _preferredWrapped == null)
        {
            _failed = true;
            return false;
        }
        _canvasGo = new GameObject("PeakQuickBoard_Menu", typeof(RectTransform), typeof(Canvas));
        UnityEngine.Object.DontDestroyOnLoad(_canvasGo);
        var canvas = _canvasGo.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Au-dessus du canvas du HUD (100)
        canvas.sortingOrder = 110;
        _rounded = MakeSprite(10, false);
        _roundedRing = MakeSprite(10, true);
        _squareRing = MakeSprite(0, true);
        _measurer = NewText("Measure");
        _measurer.gameObject.SetActive(false);
        _canvasGo.SetActive(false);
        return true;
    }

    // A 32 px white sprite, sliced with a 12 px border: a rounded (or square) rect, filled or a 2 px ring.
    private static Sprite MakeSprite(int radius, bool ring)
    {
        const int size = 32;
        var tex = new Texture2D(size, size);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Distance inside the rounded rect's edge (negative outside).
                float cx = Mathf.Max(radius - x - 0.5f, Mathf.Max(x + 0.5f - (size - radius), 0f));
                float cy = Mathf.Max(radius - y - 0.5f, Mathf.Max(y + 0.5f - (size - radius), 0f));
                float inside = radius - (float)Math.Sqrt(cx * cx + cy * cy);
                float edge = Mathf.Min(Mathf.Min(x + 0.5f, size - x - 0.5f), Mathf.Min(y + 0.5f, size - y - 0.5f));
                if (cx > 0f && cy > 0f) edge = inside;
                float a = Mathf.Clamp01(edge + 0.5f) * (ring ? Mathf.Clamp01(2.5f - edge) : 1f);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        tex.Apply();
        return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, new Vector4(12, 12, 12, 12));
    }

    private GameObject NewChild(string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(_canvasGo.transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        return go;
    }

    private Component NewText(string name)
    {
        Component t = NewChild(name).AddComponent(_tmpUgui);
        Reflect.Set(t, "raycastTarget", false);
        Reflect.Set(t, "richText", false);
        if (_font != null) Reflect.Set(t, "font", _font);
        return t;
    }

    /// <summary>TMP font asset for every text; null keeps TextMeshPro's default.</summary>
    public void SetFont(UnityEngine.Object font)
    {
        if (font == _font || !Ready) return;
        _font = font;
        font ??= Reflect.GetStatic(Reflect.Type("TMPro.TMP_Settings"), "defaultFontAsset") as UnityEngine.Object;
        foreach (var s in _slots) Reflect.Set(s.Text, "font", font);
        Reflect.Set(_measurer, "font", font);
    }

    public void Hide()
    {
        if (_canvasGo != null && _canvasGo.activeSelf) _canvasGo.SetActive(false);
    }

    public void Begin()
    {
        _used = 0;
        _canvasGo.SetActive(true);
    }

    public void End()
    {
        for (int i = _used; i < _slots.Count; i++)
        {
            _slots[i].Box.gameObject.SetActive(false);
            _slots[i].Text.gameObject.SetActive(false);
        }
        if (!Held) _activeSlider = 0;
    }

    private Slot Next(bool text, Rect r)
    {
        if (_used == _slots.Count)
        {
            var box = NewChild("Box" + _used).AddComponent<Image>();
            box.raycastTarget = false;
            box.type = Image.Type.Sliced;
            _slots.Add(new Slot { Box = box, Text = NewText("Text" + _used) });
        }
        Slot s = _slots[_used++];
        s.Box.gameObject.SetActive(!text);
        s.Text.gameObject.SetActive(text);
        var rt = (RectTransform)(text ? s.Text.transform : s.Box.transform);
        rt.anchoredPosition = new Vector2(r.x, -r.y);
        rt.sizeDelta = r.size;
        return s;
    }

    /// <summary>A filled box, or its border only; rounded corners unless square.</summary>
    public void Box(Rect r, Color color, bool outline, bool square)
    {
        Image img = Next(false, r).Box;
        img.color = color;
        img.sprite = outline ? (square ? _squareRing : _roundedRing) : (square ? null : _rounded);
    }

    /// <summary>A text; <paramref name="align"/> is a TMP alignment name ("Left", "Right", "TopLeft"...).</summary>
    public void Text(Rect r, string text, float size, Color color, string align, bool wrap)
    {
        Component t = Next(true, r).Text;
        Reflect.Set(t, "text", text);
        Reflect.Set(t, "fontSize", size);
        Reflect.Set(t, "color", color);
        HudRenderer.SetEnum(t, "alignment", align);
        SetWrap(t, wrap);
    }

    private static void SetWrap(Component t, bool wrap)
    {
        HudRenderer.SetEnum(t, "textWrappingMode", wrap ? "Normal" : "NoWrap");
        Reflect.Set(t, "enableWordWrapping", wrap);
    }

    /// <summary>Preferred size of a text: one line when width is 0, else wrapped to that width.</summary>
    public Vector2 Measure(string text, float size, float width)
    {
        Reflect.Set(_measurer, "fontSize", size);
        SetWrap(_measurer, width > 0f);
        return width > 0f
            ? (Vector2)_preferredWrapped.Invoke(_measurer, new object[] { text, width, 0f })
            : (Vector2)_preferredLine.Invoke(_measurer, new object[] { text });
    }

    /// <summary>True on a left click inside; greyed and never clicked when not enabled.</summary>
    public bool Button(Rect r, string label, float size, bool selected, bool enabled)
    {
        bool hover = enabled && r.Contains(Mouse);
        Color face = selected ? Accent : hover ? Cream : PaperDark;
        if (!enabled) face.a = 0.45f;
        Box(r, face, false, false);
        Box(r, enabled ? WoodDark : PaperDark, true, false);
        Color ink = selected ? Cream : Ink;
        if (!enabled) ink = new Color(InkSoft.r, InkSoft.g, InkSoft.b, 0.5f);
        Text(r, label, size, ink, "Center", false);
        return enabled && Clicked(r);
    }

    /// <summary>A check box and its label; a click anywhere on the row flips the value.</summary>
    public bool Toggle(Rect r, string label, bool value, float size)
    {
        float b = Mathf.Round(r.height * 0.6f);
        var box = new Rect(r.x, r.y + (r.height - b) / 2f, b, b);
        Box(box, Cream, false, false);
        Box(box, WoodDark, true, false);
        if (value)
        {
            float inset = Mathf.Round(b * 0.22f);
            Box(new Rect(box.x + inset, box.y + inset, b - 2f * inset, b - 2f * inset), Accent, false, false);
        }
        float gap = 12f * S;
        Text(new Rect(box.xMax + gap, r.y, r.width - b - gap, r.height), label, size, Ink, "Left", false);
        return Clicked(r) ? !value : value;
    }

    /// <summary>
    /// A horizontal slider. <paramref name="id"/> tells the sliders apart: the one clicked follows the
    /// mouse while the button is held, even outside its rect.
    /// </summary>
    public float Slider(Rect r, float value, float min, float max, int id)
    {
        if (Clicked(r)) _activeSlider = id;
        if (_activeSlider == id && Held) value = min + Mathf.Clamp01((Mouse.x - r.x) / r.width) * (max - min);
        float t = Mathf.Clamp01((value - min) / (max - min));
        float s = S;
        Box(new Rect(r.x, r.center.y - 3f * s, r.width, 6f * s), PaperDark, false, false);
        Box(new Rect(r.x, r.center.y - 3f * s, r.width * t, 6f * s), Accent, false, false);
        Box(new Rect(r.x + r.width * t - 10f * s, r.center.y - 10f * s, 20f * s, 20f * s), Wood, false, false);
        return value;
    }
}
