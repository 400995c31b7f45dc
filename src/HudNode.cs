using UnityEngine;

namespace PeakQuickBoard;

/// <summary>
/// Parents are referenced by index, so reordering nodes breaks Parent links.
/// </summary>
internal sealed class HudNode
{
    public Side Side;
    public float Ax;
    public float Ay;
    public bool PivotRight;
    public string Text;
    public bool Visible;
    public int Parent = -1;   // index of the parent node, -1 = screen corner

    // layout cache
    public Vector2 Size;
    public Rect Rect;
}
