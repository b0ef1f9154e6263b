/*
 * Float boxes with overlap, interpolation, union and growth helpers, plus conversion to clamped
 * integer pixel rectangles. A detection pairs a box with a score.
 */
namespace TalreLia.Core;

public readonly record struct BoxF(float X, float Y, float W, float H)
{
    public float Right => X + W;
    public float Bottom => Y + H;
    public float CenterX => X + W / 2;
    public float CenterY => Y + H / 2;
    public float Area => MathF.Max(0, W) * MathF.Max(0, H);

    /// <summary>
    /// Overlap width and height are clamped at 0, so disjoint boxes score 0, and a zero union
    /// returns 0 instead of dividing. For example, two 10x10 boxes offset 5 horizontally have an
    /// intersection of 50 and a union of 150, giving 1/3.
    /// </summary>
    public static float IoU(BoxF a, BoxF b)
    {
        var x = MathF.Max(0, MathF.Min(a.Right, b.Right) - MathF.Max(a.X, b.X));
        var y = MathF.Max(0, MathF.Min(a.Bottom, b.Bottom) - MathF.Max(a.Y, b.Y));
        var inter = x * y;
        var union = a.Area + b.Area - inter;
        return union <= 0 ? 0 : inter / union;
    }

    public static BoxF Lerp(BoxF from, BoxF to, float t) => new(
        from.X + (to.X - from.X) * t,
        from.Y + (to.Y - from.Y) * t,
        from.W + (to.W - from.W) * t,
        from.H + (to.H - from.H) * t);

    public static BoxF Union(BoxF a, BoxF b)
    {
        var x = MathF.Min(a.X, b.X);
        var y = MathF.Min(a.Y, b.Y);
        return new BoxF(x, y, MathF.Max(a.Right, b.Right) - x, MathF.Max(a.Bottom, b.Bottom) - y);
    }

    public BoxF Offset(float dx, float dy) => new(X + dx, Y + dy, W, H);

    /// <summary>
    /// Grows the box about its fixed centre, so ratio 0.2 turns a width of 100 into 120 with X
    /// moved 10 left.
    /// </summary>
    public BoxF Expand(float ratio)
    {
        var nw = W * (1 + ratio);
        var nh = H * (1 + ratio);
        return new BoxF(CenterX - nw / 2, CenterY - nh / 2, nw, nh);
    }

    /// <summary>
    /// Floors the left and top edges and ceils the right and bottom edges so the rectangle covers
    /// the whole box. It then clamps them into 0..max, so width and height are never negative.
    /// </summary>
    public PixelRect ToPixelRect(int maxW, int maxH)
    {
        var x = Math.Clamp((int)MathF.Floor(X), 0, maxW);
        var y = Math.Clamp((int)MathF.Floor(Y), 0, maxH);
        var r = Math.Clamp((int)MathF.Ceiling(Right), 0, maxW);
        var b = Math.Clamp((int)MathF.Ceiling(Bottom), 0, maxH);
        return new PixelRect(x, y, Math.Max(0, r - x), Math.Max(0, b - y));
    }
}

public readonly record struct PixelRect(int X, int Y, int Width, int Height);

public readonly record struct Detection(BoxF Box, float Score);
