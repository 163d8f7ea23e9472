/*
 * Reads a plotter drawing or an SVG file and turns it into coloured layers in millimetres, plus a
 * working-area size 10 mm larger than the drawing. ImportPlt walks the command stream while
 * tracking pen number, pen state and position, collects strokes per pen, flips y and separates
 * closed strokes from open ones. ImportSvg builds WPF geometries from the recognised elements,
 * flattens them and buckets them by fill text. In both, the closed contours of a layer go to
 * Tracer.Group in one call, and each open contour becomes its own shape.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;
using ka;

namespace SimpleSignman;

/// <summary>Import of HPGL (.plt) and SVG into the native layer model.</summary>
public static class Importers
{
    /// <summary>
    /// Uses the invariant culture so a dot is always the decimal separator; unparseable text throws
    /// and aborts the import.
    /// </summary>
    static double ParseNum(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    // ─── HPGL → Layer ───────────────────────────────────────────
    public static List<Layer> ImportPlt(string path, double unitsPerMm, out double width, out double height)
    {
        string txt = File.ReadAllText(path);
        var byPen = new Dictionary<int, Layer>();                       // one native layer per HPGL pen
        var strokes = new List<(int pen, List<Point> pts)>(); // mm coordinates
        // Pen state carried across commands: pen starts at 1, pd says whether moves draw, cur is
        // the stroke being extended (null makes the next drawn move open a new one), and pos is
        // the last position in mm.
        int pen = 1;
        List<Point>? cur = null;
        bool pd = false;
        var pos = new Point();

        // Commands may end with ';' or a newline; fragments under two characters are dropped, the
        // first two characters form the command and every number matched after them is an
        // argument.
        foreach (var rawCmd in txt.Split(';', '\n'))
        {
            var c = rawCmd.Trim();
            if (c.Length < 2) continue;
            var op = c[..2].ToUpperInvariant();
            var args = Regex.Matches(c[2..], qu.Ei()).Select(m => ParseNum(m.Value)).ToList();

            if (op == qu.Ds())
            {
                // The cast truncates, so 2.7 selects pen 2, and clearing cur keeps the new pen
                // from extending the old pen's stroke.
                if (args.Count > 0) pen = (int)args[0];
                cur = null; // select pen
            }
            else if (op == qu.Du() || op == qu.DV() || op == qu.EJ())
            {
                // The first of these commands lifts the pen and ends the stroke, the second lowers
                // it, and the third moves in the current state; arguments are taken as x,y pairs
                // and an unpaired last number is ignored.
                if (op == qu.Du()) { pd = false; cur = null; }
                if (op == qu.DV()) pd = true;
                for (int i = 0; i + 1 < args.Count; i += 2)
                {
                    // With 40 units per mm the pair 400,800 becomes (10, 20).
                    var p = new Point(args[i] / unitsPerMm, args[i + 1] / unitsPerMm);
                    if (pd)
                    {
                        // A new stroke starts at the pre-move position so the first drawn segment
                        // is kept.
                        if (cur == null) { cur = new List<Point> { pos }; strokes.Add((pen, cur)); }
                        cur.Add(p);
                    }
                    else cur = null;
                    pos = p;
                }
            }
        }

        // Working area = extent of everything + 10 mm
        double maxY = strokes.SelectMany(p => p.pts).Select(p => p.Y).DefaultIfEmpty(100).Max();
        // With no strokes both extents default to 100, giving 110 × 110 mm; a top point at y 87.3
        // gives pageH = ceil(97.3) = 98.
        double maxX = strokes.SelectMany(p => p.pts).Select(p => p.X).DefaultIfEmpty(100).Max();
        double pageH = Math.Ceiling(maxY + 10);
        width = Math.Ceiling(maxX + 10); height = pageH;

        foreach (var g in strokes.GroupBy(p => p.pen))
        {
            // Pen 2 takes swatch index 6, wrapped by the swatch count.
            var ly = new Layer { Name = $"{qu.Ej()}{g.Key}", Color = Palette.Swatches[g.Key * 3 % Palette.Swatches.Length] };
            var closedOnes = new List<Contour>();
            foreach (var (_, pts0) in g)
            {
                // HPGL y grows upward → flip to top-left origin
                var pts = pts0.Select(p => new Point(p.X, pageH - p.Y)).ToList();
                // Closed means at least four points with ends within 0.05 mm; the duplicate end is
                // removed, so a triangle drawn as 4 points keeps 3.
                if (pts.Count > 3 && (pts[0] - pts[^1]).Length < 0.05)
                {
                    pts.RemoveAt(pts.Count - 1);
                    closedOnes.Add(new Contour { Pts = pts });   // closed → group into letters
                }
                else ly.Shapes.Add(new Shape { Contours = { new Contour { Pts = pts, Closed = false } } });
            }
            ly.Shapes.AddRange(Tracer.Group(closedOnes, false));
            byPen[g.Key] = ly;
        }
        return byPen.Values.ToList();
    }

    // ─── SVG → Layer (flattened to polylines) ───────────────────
    public static List<Layer> ImportSvg(string path, out double width, out double height)
    {
        var doc = XDocument.Load(path);
        var root = doc.Root!;
        // Equals 25.4 / 96.
        double mmPerUnit = 0.26458333333333334; // 1 unit = 1 px if no scale info
        double vbW = 0, vbH = 0;
        var vb = root.Attribute(qu.EK())?.Value;
        if (vb != null)
        {
            // Only a viewBox of exactly four numbers counts; its third and fourth give the
            // user-space size.
            var n = Regex.Matches(vb, qu.Ei()).Select(m => ParseNum(m.Value)).ToArray();
            if (n.Length == 4) { vbW = n[2]; vbH = n[3]; }
        }
        double? wPx = ParseLen(root.Attribute(qu.Ek())?.Value);
        double? hPx = ParseLen(root.Attribute(qu.EL())?.Value);
        // ParseLen already returns millimetres, so a 210 mm width over a viewBox 840 wide gives
        // 0.25 mm per unit.
        if (vbW > 0 && wPx != null) mmPerUnit = wPx.Value / vbW; // SVG user units → mm
        else if (vbW > 0) mmPerUnit = 0.26458333333333334;   // 96 dpi default

        // Without a viewBox the declared size is used, else 300 × 200, plus 10 mm and rounded up.
        width = Math.Ceiling((vbW > 0 ? vbW * mmPerUnit : wPx ?? 300) + 10);
        height = Math.Ceiling((vbH > 0 ? vbH * mmPerUnit : hPx ?? 200) + 10);

        // flatten all path elements; group by fill colour
        var groups = new Dictionary<string, (Layer ly, List<Contour> closed)>();
        // Elements matching no recognised name, or whose geometry construction throws, leave geo
        // null and are skipped.
        foreach (var el in root.Descendants())
        {
            var t = el.Name.LocalName;
            Geometry? geo = null;
            try
            {
                if (t == qu.El()) geo = Geometry.Parse(el.Attribute(qu.EP())?.Value ?? qu.k());
                else if (t == qu.EM()) geo = new RectangleGeometry(new Rect(NumAttr(el, qu.J()), NumAttr(el, qu.Ep()), NumAttr(el, qu.Ek()), NumAttr(el, qu.EL())));
                else if (t == qu.EN()) geo = new EllipseGeometry(new Point(NumAttr(el, qu.EQ()), NumAttr(el, qu.Eq())), NumAttr(el, qu.ER()), NumAttr(el, qu.ER()));
                else if (t == qu.En()) geo = new EllipseGeometry(new Point(NumAttr(el, qu.EQ()), NumAttr(el, qu.Eq())), NumAttr(el, qu.Er()), NumAttr(el, qu.ES()));
                else if (t == qu.Eo() || t == qu.EO())
                {
                    // The figure is closed only for the second of the two element names.
                    var nums = Regex.Matches(el.Attribute(qu.Es())?.Value ?? qu.k(), qu.Ei()).Select(m => ParseNum(m.Value)).ToList();
                    var sg = new StreamGeometry();
                    using (var ctx = sg.Open())
                    {
                        for (int i = 0; i + 1 < nums.Count; i += 2)
                        {
                            var p = new Point(nums[i], nums[i + 1]);
                            if (i == 0) ctx.BeginFigure(p, true, t == qu.EO());
                            else ctx.LineTo(p, true, false);
                        }
                    }
                    geo = sg;
                }
                else if (t == qu.Em()) { geo = new StreamGeometry(); using (var ctx = ((StreamGeometry)geo).Open()) { ctx.BeginFigure(new Point(NumAttr(el, qu.ET()), NumAttr(el, qu.Et())), false, false); ctx.LineTo(new Point(NumAttr(el, qu.EU()), NumAttr(el, qu.Eu())), true, false); } }
            }
            catch { geo = null; }
            if (geo == null) continue;

            // Layers are keyed by the exact fill text, so two spellings of one colour give two
            // layers.
            string fill = FillOf(el);
            if (!groups.TryGetValue(fill, out var g))
            {
                var col = Palette.Parse(fill);
                g = (new Layer { Name = Palette.Name(col), Color = col }, new List<Contour>());
                groups[fill] = g;
            }
            // The 0.05 tolerance is in SVG user units, since scaling to mm comes afterwards.
            foreach (var figure in geo.GetFlattenedPathGeometry(0.05, ToleranceType.Absolute).Figures)
            {
                var c = new Contour { Closed = figure.IsClosed };
                c.Pts.Add(figure.StartPoint);
                foreach (var seg in figure.Segments)
                {
                    if (seg is PolyLineSegment pl) c.Pts.AddRange(pl.Points);
                    else if (seg is LineSegment ls) c.Pts.Add(ls.Point);
                }
                // to millimetres
                c.Pts = c.Pts.Select(p => new Point(p.X * mmPerUnit, p.Y * mmPerUnit)).ToList();
                if (c.Pts.Count < 2) continue;
                if (c.Closed) g.closed.Add(c); else g.ly.Shapes.Add(new Shape { Contours = { c } });
            }
        }

        var layers = new List<Layer>();
        // Closed contours from different elements with the same fill are grouped together; a fill
        // yielding no shapes gives no layer.
        foreach (var (ly, closed) in groups.Values)
        {
            ly.Shapes.AddRange(Tracer.Group(closed, false));
            if (ly.Shapes.Count > 0) layers.Add(ly);
        }

        return layers;
    }

    /// <summary>
    /// Missing or non-numeric attributes read as 0.
    /// </summary>
    static double NumAttr(XElement e, string a) => double.TryParse(e.Attribute(a)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    /// <summary>
    /// Walks up from the element through its ancestors, taking fill or the value captured from
    /// style; the first value other than qu.aW() and qu.Ew() wins, a fill equal to
    /// qu.aW() tries that element's qu.EX() attribute, and qu.Ex() is returned when
    /// nothing qualifies.
    /// </summary>
    static string FillOf(XElement el)
    {
        for (var e = el; e != null; e = e.Parent)
        {
            var fill = e.Attribute(qu.EV())?.Value;
            if (fill == null)
            {
                var style = e.Attribute(qu.Ev())?.Value;
                var m = style == null ? null : Regex.Match(style, qu.EW());
                if (m != null && m.Success) fill = m.Groups[1].Value.Trim();
            }
            if (fill != null && fill != qu.aW() && fill != qu.Ew()) return fill;
            if (fill == qu.aW())
            {
                var sc = e.Attribute(qu.EX())?.Value;
                if (sc != null && sc != qu.aW()) return sc;
            }
        }
        return qu.Ex();
    }

    /// <summary>
    /// Converts to millimetres: the first suffix is kept as is, the next three multiply by 10, 25.4
    /// and 25.4 / 72, an empty or fifth suffix uses 25.4 / 96, and any other returns null so
    /// ImportSvg uses its defaults.
    /// </summary>
    static double? ParseLen(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        var m = Regex.Match(s.Trim(), qu.EY());
        if (!m.Success) return null;
        double v = ParseNum(m.Groups[1].Value);
        string unit = m.Groups[2].Value;
        if (unit == qu.br()) return v;
        if (unit == qu.Ey()) return v * 10;
        if (unit == qu.EZ()) return v * 25.4;
        if (unit == qu.Ez()) return v * 25.4 / 72;
        if (unit == "" || unit == qu.eA()) return v * 25.4 / 96;
        return null;
    }
}
