/*
 * A cut job as it travels to a paired cutter: one planned layer's raw shapes (not the planned
 * contours, since the cutter plans again with its own options), the layer's colour and settings,
 * the sender's page size and mirror, and the bounds of the whole job. Build rebuilds it on the
 * cutter so that its origin is the sender's. Problem reads only plain numbers, so it can judge
 * what arrives before anything else touches it.
 */
using System.Windows;

namespace SimpleSignman;

/// <summary>One contour: closed or not, and its points as x,y pairs in one flat list.</summary>
public sealed class ContourData
{
    public bool Closed { get; set; }
    public double[] P { get; set; } = [];
}

public sealed class JobData
{
    /// <summary>A cutter takes no size or coordinate beyond this (mm) and no more points than MaxPoints.</summary>
    const double MaxMm = 100_000;
    const int MaxPoints = 1_000_000;

    public string Name { get; set; } = "";
    public string Color { get; set; } = "";
    public double PageW { get; set; }
    public double PageH { get; set; }
    /// <summary>Left, top, right, bottom of every point of every visible cut layer of the sender's document.</summary>
    public double[]? Box { get; set; }
    public List<List<ContourData>> Shapes { get; set; } = [];
    public int Speed { get; set; }
    public int Force { get; set; }
    public int Passes { get; set; } = 1;
    public bool Mirror { get; set; }

    /// <summary>Why this job must not be cut, or null.</summary>
    public string? Problem()
    {
        if (Shapes is null || Shapes.Any(s => s is null || s.Any(c => c?.P is not { Length: >= 2 }))) return "a shape without points";
        var contours = Shapes.SelectMany(s => s).ToList();
        if (!contours.Any(c => c.P.Length >= 4)) return "nothing to cut";
        if (contours.Sum(c => (long)c.P.Length) > 2L * MaxPoints) return "too many points";
        if (PageW is not (> 0 and <= MaxMm) || PageH is not (> 0 and <= MaxMm) || Box is not (null or { Length: 4 })
            || contours.SelectMany(c => c.P).Concat(Box ?? []).Any(v => Math.Abs(v) > MaxMm)) return "size out of range";
        return Speed is < 0 or > 100_000 || Force is < 0 or > 100_000 || Passes is < 0 or > 100 ? "settings out of range" : null;
    }

    /// <summary>One job per plan entry, in the plan's order, each with the shapes Plan cut of its layer.</summary>
    public static List<JobData> FromDoc(Doc doc, List<(Layer L, List<Contour> C)> plan, ExportOptions options, ICollection<Shape>? only)
    {
        // The points JobOrigin measures: every point of every visible cut layer, whatever is selected.
        var all = doc.Layers.Where(l => l.Visible && l.Cut).SelectMany(l => l.Shapes).SelectMany(s => s.Contours).SelectMany(c => c.Pts).ToList();
        double[]? box = all.Count == 0 ? null : [all.Min(p => p.X), all.Min(p => p.Y), all.Max(p => p.X), all.Max(p => p.Y)];
        return plan.Select(e => new JobData
        {
            Name = e.L.Name, Color = Palette.Hex(e.L.Color), PageW = doc.Width, PageH = doc.Height, Box = box,
            Speed = e.L.Speed, Force = e.L.Force, Passes = e.L.Passes, Mirror = options.Mirror,
            // The same shapes in the same order as Plan picks them, so planning again gives the same path.
            Shapes = e.L.Shapes.Where(s => (only == null || only.Contains(s)) && s.Contours.Any(c => c.Pts.Count > 1))
                .Select(s => s.Contours.Where(c => c.Pts.Count > 0)
                    .Select(c => new ContourData { Closed = c.Closed, P = [.. c.Pts.SelectMany(p => new[] { p.X, p.Y })] }).ToList())
                .ToList(),
        }).ToList();
    }

    /// <summary>
    /// The job as a document on this machine's options (the sender's mirror kept), planned with weed
    /// boxes, and the options to write it with.
    /// </summary>
    public (Doc Doc, List<(Layer L, List<Contour> C)> Plan, ExportOptions Options) Build(ExportOptions machine)
    {
        var o = new ExportOptions { Units = machine.Units, Mirror = Mirror, Overcut = machine.Overcut, Blade = machine.Blade, Rotate = machine.Rotate,
                                    FlipX = machine.FlipX, FlipY = machine.FlipY, StartAtPen = machine.StartAtPen, BoxMargin = machine.BoxMargin };
        var layer = new Layer { Name = Name, Color = Palette.Parse(Color), Speed = Speed, Force = Force, Passes = Passes };
        foreach (var s in Shapes)
            layer.Shapes.Add(new Shape { Contours = s.Select(c => new Contour { Closed = c.Closed,
                Pts = Enumerable.Range(0, c.P.Length / 2).Select(i => new Point(c.P[2 * i], c.P[2 * i + 1])).ToList() }).ToList() });
        // Two corners of the whole job's box as single points, which Plan skips but JobOrigin counts:
        // every rotation, flip and mirror is axis-aligned, so they give the sender's origin.
        if (Box is [var left, var top, var right, var bottom])
            layer.Shapes.Add(new Shape { Contours = { new Contour { Pts = [new Point(left, top)] }, new Contour { Pts = [new Point(right, bottom)] } } });
        var doc = new Doc { Width = PageW, Height = PageH };
        doc.Layers.Add(layer);
        return (doc, CutPlanner.AddWeedBoxes(CutPlanner.Plan(doc, o), o), o);
    }
}
