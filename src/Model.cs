/*
 * The document model, in millimetres with Y growing downward. A Doc holds a page size, layers and
 * an optional placed picture. A Layer holds shapes and the cut settings for them, and caches the
 * geometry of all its shapes for drawing until it is marked Dirty or its shape list changes. A
 * Shape is a list of contours: the first is the outline and the rest are its holes.
 */
using System.Windows;
using System.Windows.Media;

namespace SimpleSignman;

public sealed class Doc
{
    public double Width = 420, Height = 297;
    public List<Layer> Layers = new();
    public SourceImage? Image;

    public IEnumerable<Shape> AllShapes => Layers.SelectMany(l => l.Shapes);

    /// <summary>Marks every layer's cached geometry stale, so the next draw rebuilds it.</summary>
    public void InvalidateAll() { foreach (var l in Layers) l.Dirty = true; }
}

public sealed class Layer
{
    public string Name = "";
    public Color Color = Colors.Black;
    public bool Visible = true, Cut = true;
    public int Speed, Force, Passes = 1;
    public List<Shape> Shapes { get; set; } = new();
    public bool Dirty;

    Geometry? geo;
    Shape[] built = [];

    /// <summary>
    /// The geometry of every shape, rebuilt when Dirty is set or when shapes were added, removed
    /// or replaced since the last build.
    /// </summary>
    public Geometry Geo
    {
        get
        {
            if (geo != null && !Dirty && built.SequenceEqual(Shapes)) return geo;
            var g = new GeometryGroup { FillRule = FillRule.EvenOdd };
            foreach (var s in Shapes) g.Children.Add(s.ToGeometry(FillRule.EvenOdd));
            g.Freeze();
            built = Shapes.ToArray();
            Dirty = false;
            return geo = g;
        }
    }
}

public sealed class Shape
{
    public List<Contour> Contours { get; set; } = new();
    /// <summary>Shapes with the same non-empty id select and move together.</summary>
    public Guid Group;
    /// <summary>Set on the first shape of a text, so the text can be edited again.</summary>
    public TextInfo? Text;

    public bool HasOpen => Contours.Any(c => !c.Closed);

    public Rect Bounds => Geo.BoundsOf(Contours.SelectMany(c => c.Pts));

    /// <summary>
    /// Turns the outline one way round and every hole the other way, so that shapes from any
    /// source wind alike.
    /// </summary>
    public void Normalize()
    {
        for (int i = 0; i < Contours.Count; i++)
        {
            var c = Contours[i];
            if (c.Closed && (c.SignedArea() < 0) == (i == 0)) c.Pts.Reverse();
        }
    }

    /// <summary>Inside by the even-odd rule over the closed contours.</summary>
    public bool Contains(Point p) => Contours.Count(c => c.Closed && Geo.PointInPoly(p, c.Pts)) % 2 == 1;

    /// <summary>Distance to the nearest edge; a closed contour counts its closing edge.</summary>
    public double DistanceTo(Point p)
    {
        double best = double.MaxValue;
        foreach (var c in Contours)
        {
            var n = c.Pts.Count;
            if (n == 1) best = Math.Min(best, (p - c.Pts[0]).Length);
            for (int i = 0; i + 1 < n; i++) best = Math.Min(best, Geo.SegDist(p, c.Pts[i], c.Pts[i + 1]));
            if (c.Closed && n > 2) best = Math.Min(best, Geo.SegDist(p, c.Pts[n - 1], c.Pts[0]));
        }
        return best;
    }

    public void Transform(Matrix m)
    {
        foreach (var c in Contours)
            for (int i = 0; i < c.Pts.Count; i++) c.Pts[i] = m.Transform(c.Pts[i]);
    }

    public Geometry ToGeometry(FillRule rule)
    {
        var g = new StreamGeometry { FillRule = rule };
        using (var ctx = g.Open())
            foreach (var c in Contours.Where(c => c.Pts.Count > 0))
            {
                ctx.BeginFigure(c.Pts[0], c.Closed, c.Closed);
                ctx.PolyLineTo(c.Pts.Skip(1).ToList(), true, false);
            }
        g.Freeze();
        return g;
    }
}

public sealed class Contour
{
    public List<Point> Pts { get; set; } = new();
    public bool Closed = true;
    /// <summary>A pen-up move made before the first point, set by blade compensation.</summary>
    public Point? PreMove;

    public Contour Clone() => new() { Pts = new List<Point>(Pts), Closed = Closed, PreMove = PreMove };

    /// <summary>Shoelace area; positive when the points run clockwise on screen (Y down).</summary>
    public double SignedArea()
    {
        double a = 0;
        for (int i = 0, n = Pts.Count; i < n; i++)
        {
            var p = Pts[i]; var q = Pts[(i + 1) % n];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a / 2;
    }
}

public sealed class TextInfo
{
    public string Text = "", Font = "";
    public double Size;
    public bool Bold, Italic;
}

/// <summary>A picture as 32-bit BGRA pixels, placed on the page in millimetres.</summary>
public sealed class SourceImage
{
    public int W, H;
    public byte[] Bgra = [];
    public Rect Place;

    /// <summary>A shallow copy: the pixels are shared until the caller replaces Bgra.</summary>
    public SourceImage Copy() => (SourceImage)MemberwiseClone();
}
