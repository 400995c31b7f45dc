/*
 * Positions three text boards on screen, lets the user drag them into groups while editing, and
 * keeps the arrangement in a config string. Each board is either a root, anchored by a screen
 * fraction and a left or right pivot, or linked to a parent on one side. Layout measures the
 * boards through the renderer, places roots, attaches children outward, then shifts each group
 * back onto the screen. It runs at most once per frame unless forced. A mouse press reroots or
 * detaches the grabbed board, dragging moves it as a root with snapping, and releasing links or
 * anchors it and saves. Boards are drawn by TextMeshPro placement in LateUpdate or by the fallback
 * drawer in OnGUI on Repaint.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace PeakQuickBoard;

internal sealed class Hud
{
    /// <summary>
    /// Board count; the layout string, the arrays and the loop guards in TryParse and Root are all
    /// sized by it.
    /// </summary>
    public const int Count = 3;
    /// <summary>
    /// One "parent:side:ax:ay:pivot" entry per board, joined by '|'. Board 0 is a root whose right
    /// edge sits at 0.99 of the width, e.g. x = 1900.8 on a 1920-wide screen, and whose top sits at
    /// 0.02 of the height. Board 1 hangs off board 0 and board 2 off board 1, both with side value
    /// 0.
    /// </summary>
    private const string DefaultLayout = "-1:0:0.990:0.020:1|0:0:0:0:1|1:0:0:0:1";
    /// <summary>
    /// Outline colours for groups with more than one visible board, indexed by how many groups have
    /// been coloured so far and reused after the third.
    /// </summary>
    private static readonly Color[] GroupColors =
    {
        new(1f, 0.78f, 0.30f),
        new(0.35f, 0.85f, 1f),
        new(1f, 0.45f, 0.75f),
    };

    /// <summary>
    /// Per-board state; the elements are created once in the constructor, and TryParse copies
    /// values into them rather than replacing them.
    /// </summary>
    private readonly HudNode[] _n = new HudNode[Count];
    private readonly ConfigEntry<string> _layoutCfg;
    /// <summary>
    /// Frame number of the last layout; -1 makes the next Layout call recompute even within the
    /// same frame.
    /// </summary>
    private int _layoutFrame = -1;
    /// <summary>
    /// Index of the board being dragged, or -1 when no drag is active.
    /// </summary>
    private int _drag = -1;
    /// <summary>
    /// Cursor offset from the dragged board's top-left corner at mouse down, so the same point
    /// stays under the cursor.
    /// </summary>
    private Vector2 _grab;
    /// <summary>
    /// Board the dragged one would link to on drop, or -1; together with _snapSide and _snapEdge it
    /// is recomputed on every drag step.
    /// </summary>
    private int _snapTarget = -1;
    private Side _snapSide;
    /// <summary>
    /// Screen guide lines shown while a group snaps to a margin or the centre; null means no guide
    /// on that axis.
    /// </summary>
    private float? _guideX;
    private float? _guideY;
    private Rect _snapEdge;
    /// <summary>
    /// One-pixel white texture tinted through GUI.color for frames and lines, created on the first
    /// editing repaint.
    /// </summary>
    private Texture2D _white;

    private readonly HudRenderer _renderer = new();

    /// <summary>
    /// Pixel sizes scale with screen height relative to 1080 and never drop below half: 720 gives
    /// 0.667, and 480 gives 0.5 instead of 0.444.
    /// </summary>
    private static float Scale => Mathf.Max(0.5f, Screen.height / 1080f);
    private static float Gap => 2f * Scale;
    private static float Margin => 12f * Scale;
    /// <summary>
    /// 18 px at 1080 lines; both board snapping and screen snapping trigger only below this
    /// distance.
    /// </summary>
    private static float SnapDistance => 18f * Scale;

    public Hud(ConfigEntry<string> layoutCfg)
    {
        _layoutCfg = layoutCfg;
        for (int i = 0; i < Count; i++) _n[i] = new HudNode();
        // A stored string that fails to parse falls back to the default without overwriting the
        // config.
        Load(_layoutCfg.Value);
    }

    public void ResetLayout()
    {
        Load(DefaultLayout);
        Save();
    }

    private void Load(string s)
    {
        // Throws only when the default itself fails, since the given string is tried first.
        if (!TryParse(s) && !TryParse(DefaultLayout))
            throw new InvalidOperationException("Invalid default HUD layout");
    }

    /// <summary>
    /// Parses into a temporary array and copies into the live boards only after every check passes,
    /// so a rejected string leaves the current layout untouched; any parse exception also yields
    /// false.
    /// </summary>
    private bool TryParse(string s)
    {
        try
        {
            // A null string becomes one empty part, which the count check rejects.
            var parts = (s ?? "").Split('|');
            if (parts.Length != Count) return false;
            var loaded = new HudNode[Count];
            for (int i = 0; i < Count; i++)
            {
                var f = parts[i].Split(':');
                if (f.Length != 5) return false;
                // Anchors are clamped into 0..1; only the exact text "1" selects the right pivot.
                loaded[i] = new HudNode
                {
                    Parent = int.Parse(f[0], CultureInfo.InvariantCulture),
                    Side = (Side)int.Parse(f[1], CultureInfo.InvariantCulture),
                    Ax = Mathf.Clamp01(float.Parse(f[2], CultureInfo.InvariantCulture)),
                    Ay = Mathf.Clamp01(float.Parse(f[3], CultureInfo.InvariantCulture)),
                    PivotRight = f[4] == "1"
                };
                // A parent must be -1 for a root or another board's index; a board cannot be its
                // own parent.
                if (loaded[i].Parent < -1 || loaded[i].Parent >= Count || loaded[i].Parent == i) return false;
                if (!Enum.IsDefined(typeof(Side), loaded[i].Side)) return false;
            }
            for (int i = 0; i < Count; i++)
            {
                int r = i;
                // Follows parents for at most Count + 1 steps; a walk that still has a parent
                // afterwards has looped, e.g. boards 0 and 1 naming each other.
                for (int guard = 0; loaded[r].Parent >= 0 && guard++ <= Count; r = loaded[r].Parent) { }
                if (loaded[r].Parent >= 0) return false;
            }

            for (int i = 0; i < Count; i++)
            {
                _n[i].Parent = loaded[i].Parent;
                _n[i].Side = loaded[i].Side;
                _n[i].Ax = loaded[i].Ax;
                _n[i].Ay = loaded[i].Ay;
                _n[i].PivotRight = loaded[i].PivotRight;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Writes the format TryParse reads, with anchors at four decimals in invariant culture so the
    /// string reads back the same under any locale.
    /// </summary>
    private void Save()
    {
        var p = new string[Count];
        for (int i = 0; i < Count; i++)
        {
            var n = _n[i];
            p[i] = string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2:0.0000}:{3:0.0000}:{4}",
                n.Parent, (int)n.Side, n.Ax, n.Ay, n.PivotRight ? 1 : 0);
        }
        _layoutCfg.Value = string.Join("|", p);
    }

    // An empty text hides its board; the board keeps its links so the layout survives.
    public void SetTexts(string[] texts)
    {
        // texts must hold at least Count entries; board i takes texts[i].
        for (int i = 0; i < Count; i++)
        {
            _n[i].Text = texts[i];
            _n[i].Visible = !string.IsNullOrEmpty(texts[i]);
        }
        // New text changes the measured sizes, so the per-frame layout cache is dropped.
        _layoutFrame = -1;
    }

    /// <summary>
    /// The step guard stops the walk after Count + 1 steps if the links ever form a loop.
    /// </summary>
    private int Root(int i)
    {
        int g = 0;
        while (_n[i].Parent >= 0 && g++ <= Count) i = _n[i].Parent;
        return i;
    }

    private bool SameGroup(int a, int b) => Root(a) == Root(b);

    private static Side Opposite(Side s) => s switch
    {
        Side.Below => Side.Above, Side.Above => Side.Below, Side.Left => Side.Right, _ => Side.Left
    };

    /// <summary>
    /// A zero-size parent, such as an invisible board, gets no gap, so the child takes its place.
    /// Horizontal neighbours use four times the gap, 8 px at 1080 lines. For Above and Below,
    /// pivotRight aligns right edges instead of left ones.
    /// </summary>
    private static Rect Attach(Rect p, Vector2 size, Side side, bool pivotRight)
    {
        bool real = p.width > 0 && p.height > 0;
        float g = real ? Gap : 0f;
        return side switch
        {
            Side.Below => new Rect(pivotRight ? p.xMax - size.x : p.x, p.yMax + g, size.x, size.y),
            Side.Above => new Rect(pivotRight ? p.xMax - size.x : p.x, p.y - g - size.y, size.x, size.y),
            Side.Right => new Rect(p.xMax + (real ? Gap * 4f : 0f), p.y, size.x, size.y),
            _ => new Rect(p.x - (real ? Gap * 4f : 0f) - size.x, p.y, size.x, size.y)
        };
    }

    // A group is anchored by its root's corner; everything else follows the parent.
    private Rect RootRect(HudNode n)
    {
        // With a right pivot Ax marks the right edge, so wider text grows leftward.
        float x = n.Ax * Screen.width;
        float y = n.Ay * Screen.height;
        return new Rect(n.PivotRight ? x - n.Size.x : x, y, n.Size.x, n.Size.y);
    }

    private void Layout(bool force = false)
    {
        if (!force && _layoutFrame == Time.frameCount) return;
        _layoutFrame = Time.frameCount;
        for (int i = 0; i < Count; i++)
            _n[i].Size = _n[i].Visible ? _renderer.Measure(i, _n[i].Text) : Vector2.zero;
        var done = new bool[Count];
        for (int i = 0; i < Count; i++)
        {
            if (_n[i].Parent < 0)
            {
                _n[i].Rect = RootRect(_n[i]);
                done[i] = true;
            }
        }
        // Invisible boards take no space, so their dependents close the gap.
        for (int g = 0; g < Count; g++)
            for (int i = 0; i < Count; i++)
            {
                // Each pass places every board whose parent is already placed; acyclic chains are
                // at most Count - 1 links deep, so Count passes place all boards. Children follow
                // their root's pivot, not their own.
                var n = _n[i];
                if (done[i] || !done[n.Parent]) continue;
                n.Rect = Attach(_n[n.Parent].Rect, n.Size, n.Side, _n[Root(i)].PivotRight);
                done[i] = true;
            }
        for (int i = 0; i < Count; i++)
        {
            if (_n[i].Parent >= 0 || !GroupBounds(i, out Rect b)) continue;
            float ox = 0f;
            float oy = 0f;
            // Right and bottom overflow are corrected first, then left and top override, so a
            // group larger than the screen stays pinned top-left. Example: bounds 1800..2000 on a
            // 1920-wide screen give ox = -80.
            if (b.xMax > Screen.width) ox = Screen.width - b.xMax;
            if (b.x + ox < 0f) ox = -b.x;
            if (b.yMax > Screen.height) oy = Screen.height - b.yMax;
            if (b.y + oy < 0f) oy = -b.y;
            if (ox == 0f && oy == 0f) continue;
            // The whole group moves by one offset so links stay intact; stored anchors are not
            // changed.
            for (int j = 0; j < Count; j++)
                if (Root(j) == i) _n[j].Rect.position += new Vector2(ox, oy);
        }
    }

    /// <summary>
    /// root must itself be a root index, or no board matches.
    /// </summary>
    private bool GroupBounds(int root, out Rect bounds)
    {
        bounds = default;
        bool any = false;
        for (int i = 0; i < Count; i++)
        {
            if (Root(i) != root || !_n[i].Visible) continue;
            var r = _n[i].Rect;
            bounds = any
                ? Rect.MinMaxRect(Mathf.Min(bounds.xMin, r.xMin), Mathf.Min(bounds.yMin, r.yMin),
                    Mathf.Max(bounds.xMax, r.xMax), Mathf.Max(bounds.yMax, r.yMax))
                : r;
            any = true;
        }
        return any;
    }

    /// <summary>
    /// Makes n a root that keeps rect r where it is; e.g. a right pivot with r.xMax = 1900 on a
    /// 1920-wide screen stores Ax ≈ 0.9896.
    /// </summary>
    private void SetRootFromRect(HudNode n, Rect r, bool pivotRight)
    {
        n.Parent = -1;
        n.PivotRight = pivotRight;
        n.Ax = Mathf.Clamp01((pivotRight ? r.xMax : r.x) / Screen.width);
        n.Ay = Mathf.Clamp01(r.y / Screen.height);
    }

    // Grabbing a board makes it its group's root by reversing the links up to the old root.
    private void Reroot(int n)
    {
        // The old root's pivot carries over, so the group keeps its alignment.
        int old = Root(n);
        if (old == n) return;
        bool pivot = _n[old].PivotRight;
        var path = new List<int> { n };
        while (_n[path[^1]].Parent >= 0) path.Add(_n[path[^1]].Parent);
        // Walks from the root end so each upper board's side is read before it is overwritten.
        // Example: with board 1 Below 0 and board 2 Below 1, Reroot(2) leaves 1 Above 2 and 0
        // Above 1. Boards off the path keep their links.
        for (int i = path.Count - 1; i >= 1; i--)
        {
            int upper = path[i - 1];
            int lower = path[i];
            _n[lower].Parent = upper;
            _n[lower].Side = Opposite(_n[upper].Side);
        }
        // The current rect becomes the anchor, so the grabbed board does not jump.
        SetRootFromRect(_n[n], _n[n].Rect, pivot);
    }

    // Lifting a board moves it alone; its children link to its parent, or one of them becomes the root.
    private void Detach(int n)
    {
        int old = Root(n);
        bool pivot = _n[old].PivotRight;
        var kids = new List<int>();
        for (int j = 0; j < Count; j++)
            if (_n[j].Parent == n) kids.Add(j);
        // A linked board's children take over its parent and side, closing the chain around it.
        if (_n[n].Parent >= 0)
        {
            foreach (int c in kids)
            {
                _n[c].Parent = _n[n].Parent;
                _n[c].Side = _n[n].Side;
            }
        }
        else if (kids.Count > 0)
        {
            // For a root, the first child becomes the new root at its current position and any
            // other children link to it.
            int promoted = kids[0];
            SetRootFromRect(_n[promoted], _n[promoted].Rect, pivot);
            for (int k = 1; k < kids.Count; k++) _n[kids[k]].Parent = promoted;
        }
        SetRootFromRect(_n[n], _n[n].Rect, pivot);
    }

    /// <summary>
    /// A side of t is taken by a visible child on that side, or by t's visible parent when t hangs
    /// on the opposite side; e.g. a board Below its parent has its Above side taken.
    /// </summary>
    private bool SlotTaken(int t, Side s)
    {
        for (int i = 0; i < Count; i++)
            if (_n[i].Parent == t && _n[i].Side == s && _n[i].Visible) return true;
        return _n[t].Parent >= 0 && Opposite(_n[t].Side) == s && _n[_n[t].Parent].Visible;
    }

    private void HandleMouse(Rect menuWindow)
    {
        Event e = Event.current;
        Vector2 m = e.mousePosition;
        if (e.type == EventType.MouseDown && e.button == 0 && !menuWindow.Contains(m))
        {
            // The highest index wins where rectangles overlap; presses inside the menu window
            // never start a drag.
            for (int i = Count - 1; i >= 0; i--)
            {
                if (!_n[i].Visible || !_n[i].Rect.Contains(m)) continue;
                // Shift lifts the board out of its group; a plain press drags the whole group with
                // the grabbed board as root.
                if (e.shift) Detach(i); else Reroot(i);
                _drag = i;
                _grab = m - _n[i].Rect.position;
                e.Use();
                return;
            }
        }
        else if (e.type == EventType.MouseDrag && _drag >= 0)
        {
            MoveDragged(m - _grab);
            e.Use();
        }
        else if (e.type == EventType.MouseUp || e.rawType == EventType.MouseUp)
        {
            // rawType still reports a mouse-up that another control has used, so the drag ends
            // anyway.
            if (_drag >= 0)
            {
                Drop();
                e.Use();
            }
        }
    }

    // The dragged board snaps to a free side of a board in another group; otherwise its group's
    // bounds snap to the screen margins or centre.
    private void MoveDragged(Vector2 wanted)
    {
        // The dragged board is a root here, since mouse down rerooted or detached it; the link to
        // a snap target is made only in Drop.
        var n = _n[_drag];
        _snapTarget = -1;
        _guideX = null;
        _guideY = null;
        float bestDist = SnapDistance;
        Rect best = default;
        Vector2 pos = wanted;
        for (int t = 0; t < Count; t++)
        {
            // Only boards in other groups are candidates, so a drop cannot create a cycle.
            if (!_n[t].Visible || SameGroup(t, _drag)) continue;
            bool pivot = _n[Root(t)].PivotRight;
            foreach (Side s in Enum.GetValues(typeof(Side)))
            {
                // The target would lie on the dragged board's opposite side, so that side must be free too.
                if (SlotTaken(t, s) || SlotTaken(_drag, Opposite(s))) continue;
                var r = Attach(_n[t].Rect, n.Size, s, pivot);
                // Candidates are scored by the distance between their top-left corner and the
                // wanted one; the nearest under SnapDistance wins.
                float d = (r.position - wanted).magnitude;
                if (d < bestDist)
                {
                    bestDist = d;
                    best = r;
                    _snapTarget = t;
                    _snapSide = s;
                }
            }
        }
        if (_snapTarget >= 0)
        {
            pos = best.position;
            _snapEdge = best;
        }
        else if (GroupBounds(_drag, out Rect gb))
        {
            // The group's bounds move by the same amount as the board, then snap per axis.
            var delta = wanted - n.Rect.position;
            gb.position += delta;
            pos = wanted + new Vector2(
                SnapAxis(gb.xMin, gb.xMax, Screen.width, out _guideX),
                SnapAxis(gb.yMin, gb.yMax, Screen.height, out _guideY));
        }
        // The forced layout moves the rest of the group within this same event.
        SetRootFromRect(n, new Rect(pos, n.Size), n.PivotRight);
        Layout(force: true);
    }

    /// <summary>
    /// Returns the shift that puts the nearest edge on its target: min edge to the margin, max edge
    /// to the far margin, or centre to screen centre. Example: on a 1920×1080 screen a group with
    /// xMax 1900 is 8 px from 1908, so it shifts 8 and the guide sits at 1908. Ties keep the
    /// earlier target.
    /// </summary>
    private static float SnapAxis(float min, float max, float screen, out float? guide)
    {
        float? g = null;
        float bestDist = SnapDistance;
        float off = 0f;
        (float edge, float target)[] targets =
        {
            (min, Margin),
            (max, screen - Margin),
            ((min + max) / 2f, screen / 2f)
        };
        foreach ((float edge, float target) in targets)
        {
            float d = Mathf.Abs(edge - target);
            if (d >= bestDist) continue;
            bestDist = d;
            off = target - edge;
            g = target;
        }
        guide = g;
        return off;
    }

    private void Drop()
    {
        var n = _n[_drag];
        // A snapped board becomes a child on the chosen side; layout recomputes its rect from the
        // parent.
        if (_snapTarget >= 0)
        {
            n.Parent = _snapTarget;
            n.Side = _snapSide;
        }
        else if (GroupBounds(_drag, out Rect gb))
        {
            // A group in the right half anchors by its right edge, so wider text grows toward the
            // centre.
            bool pivot = gb.center.x > Screen.width / 2f;
            SetRootFromRect(n, n.Rect, pivot);
        }
        _drag = -1;
        _snapTarget = -1;
        _guideX = null;
        _guideY = null;
        // Every drop saves, including plain moves.
        Save();
    }

    public void RefreshFonts(bool force) => _renderer.RefreshFonts(force);
    public void ApplyFont(string wanted) => _renderer.ApplyFont(wanted);
    public IReadOnlyList<UnityEngine.Object> Fonts => _renderer.Fonts;
    public string AutoFontName => _renderer.AutoFontName;
    public UnityEngine.Object CurrentFont => _renderer.CurrentFont;

    public void LateUpdate()
    {
        // Boards are placed here only with TextMeshPro; otherwise OnGUI draws them.
        if (!_renderer.Ready || !_renderer.UsesTextMeshPro) return;
        Layout();
        for (int i = 0; i < Count; i++)
            _renderer.Place(i, _n[i].Visible, _n[i].Text, _n[i].Rect, _n[Root(i)].PivotRight);
    }

    public void OnGUI(bool editing, Rect menuWindow)
    {
        if (!_renderer.Ready) return;
        // Leaving edit mode abandons any drag without saving.
        if (!editing)
        {
            _drag = -1;
            _snapTarget = -1;
            _guideX = null;
            _guideY = null;
        }
        // Layout runs before mouse handling, so hit tests use this frame's rects.
        Layout();
        if (editing) HandleMouse(menuWindow);
        // Only Repaint draws; other events just feed mouse handling.
        if (Event.current.type != EventType.Repaint) return;

        if (!_renderer.UsesTextMeshPro)
        {
            for (int i = 0; i < Count; i++)
                if (_n[i].Visible) _renderer.DrawFallback(_n[i].Text, _n[i].Rect, _n[Root(i)].PivotRight);
        }

        if (!editing) return;
        if (_white == null)
        {
            _white = new Texture2D(1, 1);
            _white.SetPixel(0, 0, Color.white);
            _white.Apply();
        }
        var colors = new Dictionary<int, Color>();
        for (int i = 0; i < Count; i++)
        {
            if (!_n[i].Visible) continue;
            int rt = Root(i);
            int members = 0;
            // Counts visible members to choose between a group colour and a translucent white
            // frame for a lone board.
            for (int j = 0; j < Count; j++) if (Root(j) == rt && _n[j].Visible) members++;
            if (!colors.TryGetValue(rt, out Color c))
                colors[rt] = c = members > 1 ? GroupColors[colors.Count % GroupColors.Length] : new Color(1, 1, 1, 0.6f);
            var r = _n[i].Rect;
            // Pads the frame 4 px sideways and 2 px vertically; frames touching the menu window
            // are skipped.
            r.xMin -= 4; r.xMax += 4; r.yMin -= 2; r.yMax += 2;
            if (menuWindow.Overlaps(r)) continue;
            Frame(r, c, i == _drag ? 2f : 1f);
        }
        var guide = new Color(1, 1, 1, 0.5f);
        if (_guideX is float gx) Fill(new Rect(gx, 0, 1, Screen.height), guide);
        if (_guideY is float gy) Fill(new Rect(0, gy, Screen.width, 1), guide);
        // Draws a line along the target's snap edge, spanning the wider of target and candidate
        // for Above and Below and the taller for the sides.
        if (_snapTarget >= 0)
        {
            var t = _n[_snapTarget].Rect;
            var indicator = new Color(1, 1, 1, 0.8f);
            switch (_snapSide)
            {
                case Side.Below:
                    Fill(new Rect(Mathf.Min(t.x, _snapEdge.x), t.yMax, Mathf.Max(t.width, _snapEdge.width), 1f), indicator);
                    break;
                case Side.Above:
                    Fill(new Rect(Mathf.Min(t.x, _snapEdge.x), t.y - 1f, Mathf.Max(t.width, _snapEdge.width), 1f), indicator);
                    break;
                case Side.Right:
                    Fill(new Rect(t.xMax + 1f, t.y, 1f, Mathf.Max(t.height, _snapEdge.height)), indicator);
                    break;
                default:
                    Fill(new Rect(t.x - 2f, t.y, 1f, Mathf.Max(t.height, _snapEdge.height)), indicator);
                    break;
            }
        }
    }

    /// <summary>
    /// Restores GUI.color so later GUI drawing isn't tinted.
    /// </summary>
    private void Fill(Rect r, Color c)
    {
        var old = GUI.color;
        GUI.color = c;
        GUI.DrawTexture(r, _white);
        GUI.color = old;
    }

    /// <summary>
    /// The four strips of thickness t lie inside r, so the frame never extends past it.
    /// </summary>
    private void Frame(Rect r, Color c, float t)
    {
        Fill(new Rect(r.x, r.y, r.width, t), c);
        Fill(new Rect(r.x, r.yMax - t, r.width, t), c);
        Fill(new Rect(r.x, r.y, t, r.height), c);
        Fill(new Rect(r.xMax - t, r.y, t, r.height), c);
    }
}
