/*
 * Colour helpers for layers (reading fill texts, hex codes, short names and the pen swatches) and
 * the small geometry helpers shared by tracing, hit testing and erasing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace SimpleSignman;

public static class Palette
{
    /// <summary>One colour a pen, in the order pens are numbered.</summary>
    public static readonly Color[] Swatches =
    {
        Colors.Black, Color.FromRgb(220, 30, 30), Color.FromRgb(30, 90, 210), Color.FromRgb(20, 150, 60),
        Color.FromRgb(240, 190, 0), Color.FromRgb(240, 120, 20), Color.FromRgb(140, 60, 170), Color.FromRgb(120, 120, 120),
    };

    static readonly (string Name, Color Color)[] Named =
    {
        ("Black", Colors.Black), ("White", Colors.White), ("Grey", Color.FromRgb(128, 128, 128)),
        ("Red", Color.FromRgb(220, 30, 30)), ("Orange", Color.FromRgb(240, 130, 20)), ("Yellow", Color.FromRgb(240, 210, 0)),
        ("Green", Color.FromRgb(30, 150, 60)), ("Blue", Color.FromRgb(30, 80, 210)), ("Purple", Color.FromRgb(130, 50, 170)),
        ("Brown", Color.FromRgb(120, 70, 30)), ("Pink", Color.FromRgb(240, 120, 170)), ("Cyan", Color.FromRgb(0, 180, 210)),
    };

    /// <summary>
    /// Reads a fill text such as "#f00", "#ff0000", "red" or "rgb(255,0,0)". Text it cannot read
    /// gives black instead of an error.
    /// </summary>
    public static Color Parse(string? text)
    {
        var t = (text ?? "").Trim();
        try
        {
            if (t.StartsWith("rgb(", StringComparison.OrdinalIgnoreCase) && t.EndsWith(')'))
            {
                var v = t[4..^1].Split(',').Select(x => byte.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
                return Color.FromRgb(v[0], v[1], v[2]);
            }
            if (ColorConverter.ConvertFromString(t) is Color c) return Color.FromRgb(c.R, c.G, c.B);
        }
        catch (Exception) { }
        return Colors.Black;
    }

    public static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    /// <summary>The name of the nearest plain colour, for naming the layer of that colour.</summary>
    public static string Name(Color c) => Named.MinBy(n =>
        Math.Pow(n.Color.R - c.R, 2) + Math.Pow(n.Color.G - c.G, 2) + Math.Pow(n.Color.B - c.B, 2)).Name;
}

public static class Geo
{
    /// <summary>Rect.Empty for no points.</summary>
    public static Rect BoundsOf(IEnumerable<Point> pts)
    {
        var r = Rect.Empty;
        foreach (var p in pts) r.Union(p);
        return r;
    }

    /// <summary>Distance from p to the segment a–b.</summary>
    public static double SegDist(Point p, Point a, Point b)
    {
        var ab = b - a;
        var len = ab.LengthSquared;
        var t = len == 0 ? 0 : Math.Clamp(Vector.Multiply(p - a, ab) / len, 0, 1);
        return (p - (a + ab * t)).Length;
    }

    /// <summary>Crossing test against the polygon through pts, closed back to its first point.</summary>
    public static bool PointInPoly(Point p, IList<Point> pts)
    {
        bool inside = false;
        for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
            if ((pts[i].Y > p.Y) != (pts[j].Y > p.Y)
                && p.X < (pts[j].X - pts[i].X) * (p.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X)
                inside = !inside;
        return inside;
    }
}
