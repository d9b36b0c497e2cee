/*
 * Integer rectangle that measures area and intersection, with the products taken in long.
 */
namespace Selsatro.AntiCheat.Layer2;

/// <summary>A screen rectangle.</summary>
public readonly record struct Box(int Left, int Top, int Right, int Bottom)
{
    public long Area => Math.Max(0L, Right - Left) * Math.Max(0L, Bottom - Top);

    public long OverlapWith(Box other)
    {
        int width = Math.Min(Right, other.Right) - Math.Max(Left, other.Left);
        int height = Math.Min(Bottom, other.Bottom) - Math.Max(Top, other.Top);
        // Example: (0,0,10,10) and (5,5,20,20) give 25; boxes that only touch give 0.
        return width > 0 && height > 0 ? (long)width * height : 0L;
    }
}
