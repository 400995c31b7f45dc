// Stand-in for the game: its own TextMeshPro texts and font assets. The only file that names TMPro,
// so that the host runs without TextMeshPro when asked (the assembly loads when this class first runs).
using System.Linq;
using TMPro;
using UnityEngine;

static class GameTexts
{
    static TMP_FontAsset Font(string name, params string[] shaderProperties) =>
        Resources.FindObjectsOfTypeAll(typeof(TMP_FontAsset)).Cast<TMP_FontAsset>().FirstOrDefault(f => f.name == name)
        ?? new TMP_FontAsset { name = name, material = new Material(name + " Material", shaderProperties) };

    /// <summary>A canvas with the scene's title and two labels, in three of the game's fonts.</summary>
    public static void Spawn(string scene)
    {
        var title = Font("DarumaDropOne-Regular SDF", "_FaceDilate", "_OutlineWidth", "_OutlineColor", "_UnderlayColor", "_UnderlayOffsetX", "_UnderlayOffsetY", "_UnderlayDilate", "_UnderlaySoftness");
        var body = Font("Rounded Bold SDF", "_OutlineWidth", "_OutlineColor");
        var canvas = new GameObject("Game UI", typeof(RectTransform), typeof(Canvas));
        Add(canvas, scene, title, 0);
        Add(canvas, "Settings", body, 1);
        Add(canvas, "Version 1.0", TMP_Settings.defaultFontAsset, 2);
    }

    static void Add(GameObject canvas, string text, TMP_FontAsset font, int row)
    {
        var go = new GameObject(text, typeof(RectTransform));
        go.transform.SetParent(canvas.transform, false);
        var rt = (RectTransform)go.transform;
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(40f, -40f - 50f * row);
        rt.sizeDelta = new Vector2(400f, 40f);
        var t = go.AddComponent<TextMeshProUGUI>();
        t.font = font;
        t.text = text;
    }
}
