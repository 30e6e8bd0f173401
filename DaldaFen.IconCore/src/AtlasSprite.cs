/*
 * Holds a sprite's atlas rectangle, margins and parent rectangle, and derives its canvas size from
 * them.
 */
namespace DaldaFen.IconCore;

internal sealed record AtlasSprite(
    string Name,
    int X,
    int Y,
    int Width,
    int Height,
    int Left,
    int Right,
    int Top,
    int Bottom,
    bool Cut,
    int ParentX,
    int ParentY,
    int ParentWidth,
    int ParentHeight,
    bool PreserveOrientation)
{
    /// <summary>
    /// Cut sprites use the parent size; otherwise Width 10, Left 2, Right 3 gives 15, and overflow
    /// throws.
    /// </summary>
    internal int CanvasWidth => Cut ? ParentWidth : checked(Width + Left + Right);

    internal int CanvasHeight => Cut ? ParentHeight : checked(Height + Top + Bottom);
}
