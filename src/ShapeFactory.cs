/*
 * Builds Shape objects from rectangles, ellipses, lines and text, with the closed ones stored as
 * polygon contours. Text glyphs are flattened and nested by Tracer.Group into outlines with holes.
 */
namespace SimpleSignman;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

/// <summary>Builds shapes from primitives and text.</summary>
public static class ShapeFactory
{
    /// <summary>Rectangle: one closed contour.</summary>
    public static Shape Rect(double x, double y, double w, double h)
    {
        var c = new Contour { Pts = { new Point(x, y), new Point(x + w, y), new Point(x + w, y + h), new Point(x, y + h) } };
        var s = new Shape { Contours = { c } };
        s.Normalize();
        return s;
    }

    /// <summary>Ellipse (120 segments): one closed contour.</summary>
    public static Shape Ellipse(double x, double y, double w, double h)
    {
        const int N = 120;
        var c = new Contour();
        for (int i = 0; i < N; i++)
        {
            // 120 vertices at 3° steps, starting at the right-most point.
            double th = 2 * Math.PI * i / N;
            c.Pts.Add(new Point(x + w / 2 + Math.Cos(th) * w / 2, y + h / 2 + Math.Sin(th) * h / 2));
        }
        var s = new Shape { Contours = { c } };
        s.Normalize();
        return s;
    }

    /// <summary>Open polyline from a to b.</summary>
    public static Shape Line(Point a, Point b)
        => new Shape { Contours = { new Contour { Closed = false, Pts = { a, b } } } };

    /// <summary>Glyph outlines grouped into shapes that share one group id; the
    /// first shape carries the text.</summary>
    public static List<Shape> FromText(TextInfo t, Point topLeft)
    {
        var typeface = new Typeface(new FontFamily(t.Font), t.Italic ? FontStyles.Italic : FontStyles.Normal,
            t.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        // t.Size is the em size in drawing units at one pixel per DIP, and BuildGeometry places
        // the text's top-left at topLeft.
        var ft = new FormattedText(t.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, t.Size, Brushes.Black, 1.0);
        var g = ft.BuildGeometry(topLeft);
        var fig = new List<Contour>();
        if (g is not null)
        {
            // Curves are flattened into line pieces with an absolute tolerance of 0.04 units. Only
            // polyline and line segments are copied into the contour.
            foreach (var f in g.GetFlattenedPathGeometry(0.04, ToleranceType.Absolute).Figures)
            {
                var c = new Contour { Closed = true };
                c.Pts.Add(f.StartPoint);
                foreach (var seg in f.Segments)
                {
                    if (seg is PolyLineSegment pl) c.Pts.AddRange(pl.Points);
                    else if (seg is LineSegment ls) c.Pts.Add(ls.Point);
                }
                // Figures with fewer than three points enclose no area and are skipped.
                if (c.Pts.Count >= 3) fig.Add(c);
            }
        }
        var shapes = Tracer.Group(fig, false);      // holes nest into their outlines
        var gid = Guid.NewGuid();
        foreach (var x in shapes) x.Group = gid;
        // Group returns shapes in descending area order, so the text record goes on the largest
        // outline. Text with no figures yields no shapes and no record.
        if (shapes.Count > 0) shapes[0].Text = t;
        return shapes;
    }
}
