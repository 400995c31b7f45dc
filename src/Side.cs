namespace PeakQuickBoard;

/// <summary>Where a HUD board hangs on its parent. Stored as its number in the layout string.</summary>
internal enum Side
{
    Below,
    Above,
    Left,
    Right
}
