/*
 * Turns a document's layers of contours into cutter jobs and drawing files. Plan picks the shapes
 * to cut and orders them by nearest start point, then clones and mirrors each contour, closes it
 * with overcut and applies blade compensation. AddWeedBoxes can then append a surrounding box per
 * layer. Hpgl and Gpgl take that plan, derive one origin through Origin and send every point
 * through ToPlotter before scaling to machine units, so planning and writing must get the same Doc
 * and ExportOptions. Dxf, Svg, Pdf and Eps read the document directly and apply only mirroring and
 * a Y flip, while Tile clips the document into overlapping page-sized documents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using ka;

namespace SimpleSignman;

/// <summary>Logic for preparing vector data for cutting: sorting by proximity to minimize head travel, overcut, blade offset.</summary>
public static class CutPlanner
{
    /// <summary>Plotter coordinate (Y to the typical GP-GL origin, bottom-left) from screen coordinates.</summary>
    public static Point ToPlotter(Point p, Doc d, ExportOptions o)
    {
        // Screen Y grows downward, so it is flipped against the document height first. For a
        // 100×50 document, the point (10,5) becomes x=10, y=45.
        double W = d.Width, H = d.Height, x = p.X, y = H - p.Y;
        double xo, yo, w, h;
        // Normalises any angle into 0–359, so -90 is handled as 270. Angles that are not multiples
        // of 90 fall to the default branch and are not rotated.
        switch (((o.Rotate % 360) + 360) % 360)
        {
            // A quarter turn swaps the frame's width and height. Continuing the example, (10,45)
            // becomes (45,90) in a 50×100 frame.
            case 90: xo = y; yo = W - x; w = H; h = W; break;
            case 180: xo = W - x; yo = H - y; w = W; h = H; break;
            case 270: xo = H - y; yo = x; w = H; h = W; break;
            default: xo = x; yo = y; w = W; h = H; break;
        }
        // Flips are applied after rotation against the rotated frame size w/h, so the flip axis
        // follows the rotation.
        if (o.FlipX) xo = w - xo;
        if (o.FlipY) yo = h - yo;
        return new Point(xo, yo);
    }

    /// <summary>Physical top-left corner of the actual job (in mm), ignoring the weeding-box margin.</summary>
    public static Point JobOrigin(Doc doc, ExportOptions o)
    {
        double minX = double.MaxValue, minY = double.MaxValue;
        foreach (var L in doc.Layers)
        {
            if (!L.Visible || !L.Cut) continue;
            foreach (var s in L.Shapes)
                foreach (var c in s.Contours)
                    foreach (var p in c.Pts)
                    {
                        // Mirrors the same way Plan does, so this origin lines up with the planned
                        // contours. It uses raw points, so overcut and blade offset are not
                        // counted.
                        var pm = o.Mirror ? new Point(doc.Width - p.X, p.Y) : p;
                        var pl = ToPlotter(pm, doc, o);
                        if (pl.X < minX) minX = pl.X;
                        if (pl.Y < minY) minY = pl.Y;
                    }
        }
        // If no visible cut layer holds any points, the origin falls back to (0,0).
        return minX == double.MaxValue ? new Point(0, 0) : new Point(minX, minY);
    }

    /// <summary>Physical origin for cutting = top-left of the job, SHIFTED outward by the
    /// box margin when weeding boxes are on (so everything inside fits in the vinyl).</summary>
    public static Point Origin(Doc doc, List<(Layer L, List<Contour> C)> plan, ExportOptions o)
    {
        // Without StartAtPen the plan is ignored. For a job minimum of (12,30) and a margin of 5,
        // the result is (7,25).
        if (!o.StartAtPen)
        {
            // Part coordinates are absolute within one sheet, so the scheme's origin is the design's top-left
            // corner, shifted by the weeding-box margin.
            var jo = JobOrigin(doc, o);
            return new Point(jo.X - o.BoxMargin, jo.Y - o.BoxMargin);
        }
        // With StartAtPen, the origin is the minimum over the plan's own contours in plotter
        // space. Weeding boxes, overcut and blade arcs count only if they are already in the plan.
        double minX = double.MaxValue, minY = double.MaxValue;
        foreach (var e in plan)
            foreach (var c in e.C)
                foreach (var p in c.Pts)
                {
                    var pl = ToPlotter(p, doc, o);
                    if (pl.X < minX) minX = pl.X;
                    if (pl.Y < minY) minY = pl.Y;
                }
        return minX == double.MaxValue ? new Point(0, 0) : minX == 0 && minY == 0 ? new Point(0, 0) : new Point(minX, minY);
    }

    /// <summary>Extent across the vinyl (plotter Y from each layer's origin) spanned by a plan,
    /// after the plotter transform (rotate/flip).</summary>
    public static double AcrossVinyl(Doc doc, List<(Layer L, List<Contour> C)> plan, ExportOptions o)
    {
        double across = 0;
        foreach (var g in plan)
        {
            // Each layer is measured against an origin computed for that layer alone. The result
            // is the largest Y offset over all layers, or 0 for an empty plan.
            var org = Origin(doc, new List<(Layer, List<Contour>)> { g }, o);
            foreach (var c in g.C) foreach (var p in c.Pts)
            {
                var pl = ToPlotter(p, doc, o);
                var a = pl.Y - org.Y;   // pen across = plotter Y (origin at feed end matches Origin())
                if (a > across) across = a;
            }
        }
        return across;
    }

    /// <summary>Plan + weeding box: the outer rectangle (layer bbox + box margin) with overcut and
    /// blade compensation, appended as one last contour per layer.</summary>
    public static List<(Layer L, List<Contour> C)> AddWeedBoxes(List<(Layer L, List<Contour> C)> plan, ExportOptions o)
    {
        // A zero or negative margin returns the input list itself, not a copy.
        if (o.BoxMargin <= 0) return plan;
        var outp = new List<(Layer L, List<Contour> C)>();
        foreach (var (L, C) in plan)
        {
            var b = Rect.Empty;
            // The bounding box is taken from the planned contours in document space, so it already
            // includes mirroring, overcut and blade offset.
            foreach (var c in C) foreach (var p in c.Pts) b.Union(p);
            // The contour list is copied, so the caller's plan is never modified.
            var list = new List<Contour>(C);
            if (!b.IsEmpty)
            {
                b.Inflate(o.BoxMargin, o.BoxMargin);
                // The box starts and ends at the top-left corner and is left open. Overcut then
                // continues it along the top edge, just as closed contours are handled in Plan.
                var box = new Contour { Pts = { b.TopLeft, b.TopRight, b.BottomRight, b.BottomLeft, b.TopLeft }, Closed = false };
                AddOvercut(box, o.Overcut);
                if (o.Blade > 0.01) box = CompensateBlade(box, o.Blade);
                list.Add(box);
            }
            outp.Add((L, list));
        }
        return outp;
    }

    /// <summary>Plotter bounding box in mm (full extent, including overcut) — to estimate cut time.</summary>
    public static (double w, double h) Extent(Doc doc, List<(Layer L, List<Contour> C)> plan, ExportOptions o)
    {
        // Every planned point is used, so overcut extensions and blade arcs widen the extent. An
        // empty plan gives (0,0).
        double minx = double.MaxValue, maxx = double.MinValue, miny = double.MaxValue, maxy = double.MinValue;
        foreach (var g in plan)
            foreach (var c in g.C)
                foreach (var p in c.Pts)
                {
                    var pl = ToPlotter(p, doc, o);
                    if (pl.X < minx) minx = pl.X;
                    if (pl.X > maxx) maxx = pl.X;
                    if (pl.Y < miny) miny = pl.Y;
                    if (pl.Y > maxy) maxy = pl.Y;
                }
        if (minx > maxx) return (0, 0);
        return (maxx - minx, maxy - miny);
    }

    /// <summary>Builds the cutting plan: visible layers, nearest-neighbor shape ordering, overcut and blade compensation.</summary>
    /// <param name="cutLayersOnly">true = only "cut" layers; false = all visible layers.</param>
    public static List<(Layer L, List<Contour> C)> Plan(Doc doc, ExportOptions o, bool cutLayersOnly = true,
        ICollection<Shape>? only = null)
    {
        var res = new List<(Layer L, List<Contour> C)>();
        foreach (var L in doc.Layers)
        {
            if (!L.Visible) continue;
            if (cutLayersOnly && !L.Cut) continue;
            if (L.Shapes.Count == 0) continue;
            // Nearest-neighbor ordering: starting from (0,0), always jump to the shape whose first contour
            // starts closest to the current pen position.
            var selected = L.Shapes.Where(s => (only == null || only.Contains(s))
                && s.Contours.Any(c => c.Pts.Count > 1)).ToList();
            if (selected.Count == 0) continue;
            var order = new List<Contour>();
            Point cur = new Point(0, 0);
            while (selected.Count > 0)
            {
                int bi = 0; double bd = double.MaxValue;
                for (int i = 0; i < selected.Count; i++)
                {
                    var cs = selected[i].Contours[0];
                    if (cs.Pts.Count == 0) continue;
                    // Squared distances are enough to find the nearest start point and avoid a
                    // square root.
                    double d = (cs.Pts[0] - cur).LengthSquared;
                    if (d < bd) { bd = d; bi = i; }
                }
                var pick = selected[bi];
                selected.RemoveAt(bi);
                // Inner contours (holes) first, the outer contour last.
                foreach (var c in pick.Contours.Skip(1).Concat(pick.Contours.Take(1)))
                {
                    if (c.Pts.Count <= 1) continue;
                    // Clones the contour, so mirroring and compensation never touch the document's
                    // shapes.
                    var c2 = c.Clone();
                    if (o.Mirror) for (int i = 0; i < c2.Pts.Count; i++) c2.Pts[i] = new Point(doc.Width - c2.Pts[i].X, c2.Pts[i].Y);
                    // A closed contour is made explicit by repeating its first point and is then
                    // treated as open. Overcut is added only to contours that were closed.
                    if (c2.Closed) { c2.Pts.Add(c2.Pts[0]); c2.Closed = false; AddOvercut(c2, o.Overcut); }
                    if (o.Blade > 0.01) c2 = CompensateBlade(c2, o.Blade);
                    order.Add(c2);
                    // The next nearest-shape search starts from where this contour actually ends,
                    // after overcut and compensation.
                    cur = c2.Pts[^1];
                }
            }
            res.Add((L, order));
        }
        return res;
    }

    /// <summary>Tangential compensation for the blade: each point is shifted forward along the direction of travel
    /// by the blade offset, with arcs around corners.</summary>
    public static Contour CompensateBlade(Contour c, double d)
    {
        var src = new List<Point>();
        foreach (var p in c.Pts)
            if (src.Count == 0 || (p - src[^1]).Length > 1e-4) src.Add(p);
        if (src.Count < 2) return c;
        var dirs = new List<Vector>();
        for (int i = 0; i < src.Count - 1; i++)
        {
            var v = src[i + 1] - src[i]; v.Normalize(); dirs.Add(v);
        }
        var res = new List<Point>();
        // Each output point is pushed forward by d along the segment arriving at it. The first
        // point uses the first segment's direction.
        res.Add(src[0] + dirs[0] * d);
        for (int i = 0; i < dirs.Count; i++)
        {
            res.Add(src[i + 1] + dirs[i] * d);
            if (i + 1 < dirs.Count)
            {
                // corner (miter in the direction of travel) — smooth the sharp seam with an arc
                var a = dirs[i]; var b = dirs[i + 1];
                // AngleBetween returns a signed angle in degrees. Turns under 1.5° get no arc.
                var ang = Vector.AngleBetween(a, b);
                if (Math.Abs(ang) >= 1.5)
                {
                    // Turns above 12° get one arc step per 15°, rounded up. A 90° turn gives 6
                    // steps of 15° each, sweeping around the original vertex at radius d from the
                    // incoming direction to the outgoing one.
                    int steps = Math.Abs(ang) > 12 ? (int)Math.Ceiling(Math.Abs(ang) / 15) : 1;
                    double prevA = Math.Atan2(a.Y, a.X);
                    for (int s = 1; s <= steps; s++)
                    {
                        double aa = prevA + ang * Math.PI / 180 * s / steps;
                        res.Add(new Point(src[i + 1].X + Math.Cos(aa) * d, src[i + 1].Y + Math.Sin(aa) * d));
                    }
                }
            }
        }
        // PreMove keeps the uncompensated start. Hpgl and Gpgl send a pen-up move there before
        // moving to the shifted first point.
        return new Contour { Pts = res, Closed = false, PreMove = src[0] };
    }

    private static void AddOvercut(Contour c, double mm)
    {
        // Needs at least three points, and overcuts of 0.01 mm or less are ignored.
        if (mm <= 0.01 || c.Pts.Count < 3) return;
        // Overcut = cut the start of the path again for mm millimetres past the closing point,
        // so the blade goes a little beyond the meeting point.
        double need = mm;
        // Walks the path again from its start and appends points until mm of length has been
        // covered. For a 10 mm square starting at (0,0) with mm=3, it appends (3,0).
        for (int i = 1; i < c.Pts.Count && need > 0; i++)
        {
            var A = c.Pts[i - 1]; var B = c.Pts[i];
            double segLen = (B - A).Length;
            if (segLen <= need) { c.Pts.Add(B); need -= segLen; }
            else
            {
                // interpolate a point along the segment
                double u = need / segLen;
                c.Pts.Add(new Point(A.X + (B.X - A.X) * u, A.Y + (B.Y - A.Y) * u));
                need = 0;
            }
        }
    }

    /// <summary>HP-GL commands for the cutter: one pen per layer with speed and force, coordinates in
    /// plotter units relative to the origin, long contours split into commands of at most 40 points.</summary>
    public static string Hpgl(Doc doc, List<(Layer L, List<Contour> C)> plan, ExportOptions o)
    {
        // The same origin is used for every layer, so all pens share one coordinate frame.
        var sb = new StringBuilder();
        sb.Append(qu.DS());
        var org = Origin(doc, plan, o);
        string Coord(Point p)
        {
            var pl = ToPlotter(p, doc, o);
            // Offsets from the origin are scaled by o.Units and rounded to whole plotter units.
            return $"{(long)Math.Round((pl.X - org.X) * o.Units)}{qu.@as()}{(long)Math.Round((pl.Y - org.Y) * o.Units)}";
        }
        int cutterPen = 1;
        foreach (var (L, C) in plan)
        {
            // one pen per layer (at most 8)
            sb.Append($"{qu.Ds()}{Math.Min(cutterPen, 8)}{qu.DT()}{L.Speed}{qu.Dt()}{L.Force}{qu.DU()}");
            cutterPen++;
            // A layer is always cut at least once, even when Passes is 0 or negative.
            for (int rep = 0; rep < Math.Max(1, L.Passes); rep++)
                foreach (var c in C)
                {
                    if (c.PreMove.HasValue)
                        sb.Append($"{qu.Du()}{Coord(c.PreMove.Value)}{qu.DU()}");  // travel (pen up)
                    sb.Append($"{qu.Du()}{Coord(c.Pts[0])}{qu.DU()}");             // to the contour start
                    // short segments (≤40 points per command)
                    for (int i = 1; i < c.Pts.Count; i += 40)
                        sb.Append($"{qu.DV()}{string.Join(qu.@as(), c.Pts.Skip(i).Take(40).Select(Coord))}{qu.DU()}");
                    sb.Append(qu.Dv());
                }
        }
        sb.Append(qu.DW());
        return sb.ToString();
    }

    /// <summary>GP-GL export (coordinates in 0.05 mm steps relative to the origin).</summary>
    public static string Gpgl(Doc doc, List<(Layer L, List<Contour> C)> plan, ExportOptions o)
    {
        var sb = new StringBuilder();
        // Every GP-GL command below ends with this ETX character (code 3).
        char Etx = (char)3;
        sb.Append('\x1b').Append('\x04');
        sb.Append($"{qu.Dw()}{Etx}");
        var org = Origin(doc, plan, o);
        string Coord(Point p)
        {
            var pl = ToPlotter(p, doc, o);
            // Multiplying by 20 turns millimetres into 0.05 mm steps, so 12.34 mm becomes 247.
            return $"{(long)Math.Round((pl.X - org.X) * 20)}{qu.@as()}{(long)Math.Round((pl.Y - org.Y) * 20)}";
        }
        foreach (var (L, C) in plan)
        {
            // Speed is divided by 3 and clamped to 1–10, so 45 gives 10. Force is divided by 10
            // and clamped to 1–33, so 250 gives 25.
            sb.Append($"{qu.DX()}{Math.Clamp(L.Speed / 3, 1, 10)}{qu.Dx()}{Etx}{qu.DY()}{Math.Clamp(L.Force / 10, 1, 33)}{qu.Dx()}{Etx}");
            for (int rep = 0; rep < Math.Max(1, L.Passes); rep++)
                foreach (var c in C)
                {
                    if (c.PreMove.HasValue) sb.Append($"{qu.Dy()}{Coord(c.PreMove.Value)}{Etx}");
                    sb.Append($"{qu.Dy()}{Coord(c.Pts[0])}{Etx}");
                    // long contours split into chunks of 40 points
                    for (int i = 1; i < c.Pts.Count; i += 40)
                        sb.Append($"{qu.DZ()}{string.Join(qu.@as(), c.Pts.Skip(i).Take(40).Select(Coord))}{Etx}");
                }
        }
        sb.Append($"{qu.Dz()}{Etx}");
        return sb.ToString();
    }


    /// <summary>DXF export: visible layers as polylines, one DXF layer per document layer.</summary>
    public static string Dxf(Doc doc, ExportOptions o)
    {
        // Numbers are formatted with the invariant culture, so DXF values never take a locale
        // comma.
        static string N(double v) => v.ToString(qu.EH(), CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        // Each DXF item is a group code line followed by a value line.
        void G(int code, string val) { sb.Append(code).Append('\n').Append(val).Append('\n'); }
        // HEADER
        G(0, qu.dA()); G(2, qu.da());
            G(9, qu.dB()); G(1, qu.db());
            G(9, qu.dC()); G(70, qu.dc());
        G(0, qu.dD());
        // TABLES — LAYER
        G(0, qu.dA()); G(2, qu.dd());
        G(0, qu.dE()); G(2, qu.de());
        // Every layer is declared, hidden ones included, so lnames[li] stays aligned with
        // doc.Layers[li] in the entity section.
        G(70, doc.Layers.Count.ToString());
        int col = 1;
        var lnames = new List<string>();
        foreach (var L in doc.Layers)
        {
            var nm = DxfName(L.Name, lnames);
            lnames.Add(nm);
            G(0, qu.de()); G(2, nm); G(70, qu.i());
            // Colour numbers cycle 2,3,4,5,6,7,1,2… as col counts up from 1.
            G(62, ((col++ % 7) + 1).ToString()); G(6, qu.dF());
        }
        G(0, qu.df());
        G(0, qu.dD());
        // ENTITIES
        G(0, qu.dA()); G(2, qu.dG());
        for (int li = 0; li < doc.Layers.Count; li++)
        {
            var L = doc.Layers[li];
            if (!L.Visible) continue;
            foreach (var s in L.Shapes)
                foreach (var c in s.Contours)
                {
                    if (c.Pts.Count < 2) continue;
                    G(0, qu.dg()); G(8, lnames[li]); G(66, qu.dH());
                    G(70, c.Closed ? qu.dH() : qu.i());
                    foreach (var p in c.Pts)
                    {
                        var px = o.Mirror ? doc.Width - p.X : p.X;
                        G(0, qu.dh()); G(8, lnames[li]);
                        // The Y value is flipped against the document height, and the Z value is
                        // written as a constant.
                        G(10, N(px)); G(20, N(doc.Height - p.Y)); G(30, qu.i());
                    }
                    G(0, qu.dI()); G(8, lnames[li]);
                }
        }
        G(0, qu.dD());
        G(0, qu.di());
        return sb.ToString();
    }

    private static string DxfName(string n, List<string> used)
    {
        // Every character that is not a letter or digit becomes '_', so "Cut 1" becomes "Cut_1".
        var clean = new string(n.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        if (clean.Length == 0) clean = qu.dJ();
        var b = clean; int k = 2;
        while (used.Contains(b)) b = $"{clean}{qu.dj()}{k++}";
        return b;
    }
    public static string Svg(Doc doc, ExportOptions o, bool onlyCutLayers = false)
    {
        static string N(double v) => v.ToString(qu.Dr(), CultureInfo.InvariantCulture);
        var sb = new StringBuilder();
        sb.Append(qu.dK()).Append(N(doc.Width)).Append(qu.dk()).Append(N(doc.Height))
          .Append(qu.dL()).Append(N(doc.Width)).Append(qu.W()).Append(N(doc.Height)).Append(qu.dl());
        foreach (var L in doc.Layers)
        {
            if (!L.Visible) continue;
            if (onlyCutLayers && !L.Cut) continue;
            // The layer name is escaped with SecurityElement.Escape, so markup characters in it
            // stay inside the attribute.
            sb.Append(qu.dM()).Append(System.Security.SecurityElement.Escape(L.Name)).Append(qu.dm()).Append(Palette.Hex(L.Color)).Append(qu.dN());
            foreach (var s in L.Shapes)
            {
                var d = new StringBuilder();
                bool open = false;
                foreach (var c in s.Contours)
                {
                    if (c.Pts.Count < 2) continue;
                    if (!c.Closed) open = true;
                    for (int i = 0; i < c.Pts.Count; i++)
                    {
                        // Y is written unflipped because SVG, like the screen, grows downward.
                        // Only the mirror is applied.
                        var px = o.Mirror ? doc.Width - c.Pts[i].X : c.Pts[i].X;
                        d.Append(i == 0 ? qu.Dy() : qu.dJ()).Append(N(px)).Append(' ').Append(N(c.Pts[i].Y)).Append(' ');
                    }
                    if (c.Closed) d.Append(qu.dn());
                }
                // A shape with any open contour gets the layer colour written after its path data.
                // Shapes made only of closed contours end differently.
                if (open)
                    sb.Append(qu.dO()).Append(d).Append(qu.@do()).Append(Palette.Hex(L.Color)).Append(qu.dP());
                else
                    sb.Append(qu.dO()).Append(d).Append(qu.dp());
            }
            sb.Append(qu.dQ());
        }
        sb.Append(qu.dq());
        return sb.ToString();
    }

    /// <summary>Pure-ASCII PDF (vector, mm -> pt), Y flipped.</summary>
    public static byte[] Pdf(Doc doc, ExportOptions o)
    {
        static string N(double v) => v.ToString(qu.Dr(), CultureInfo.InvariantCulture);
        // Points per millimetre, about 2.8346, so 100 mm becomes 283.46 pt.
        double pt = 72.0 / 25.4;
        // content: fills per layer
        var content = new StringBuilder();
        foreach (var L in doc.Layers)
        {
            if (!L.Visible) continue;
            // Both lines write the same layer colour, each followed by a different operator
            // string.
            content.Append(N(L.Color.R / 255.0)).Append(qu.W()).Append(N(L.Color.G / 255.0)).Append(qu.W()).Append(N(L.Color.B / 255.0)).Append(qu.dR());
            content.Append(N(L.Color.R / 255.0)).Append(qu.W()).Append(N(L.Color.G / 255.0)).Append(qu.W()).Append(N(L.Color.B / 255.0)).Append(qu.dr());
            foreach (var s in L.Shapes)
            {
                bool open = s.HasOpen;
                foreach (var c in s.Contours)
                {
                    if (c.Pts.Count < 2) continue;
                    for (int i = 0; i < c.Pts.Count; i++)
                    {
                        double px = (o.Mirror ? doc.Width - c.Pts[i].X : c.Pts[i].X) * pt;
                        // PDF Y grows upward, so screen Y is flipped against the document height
                        // before scaling.
                        double py = (doc.Height - c.Pts[i].Y) * pt;
                        content.Append(N(px)).Append(qu.W()).Append(N(py)).Append(qu.W()).Append(i == 0 ? qu.ds() : qu.dS()).Append(qu.am());
                    }
                    if (c.Closed) content.Append(qu.dT());
                }
                // The ending for each shape is chosen by HasOpen, just as in Svg and Eps.
                content.Append(open ? qu.dU() : qu.dt());
            }
        }
        string cs = content.ToString();
        var sb = new StringBuilder();
        var offsets = new List<int>();
        // Records the object's start position before writing it. Objects are numbered 1, 2, 3… in
        // call order, because the count is read after the Add.
        void Obj(string content) { offsets.Add(sb.Length); sb.Append(offsets.Count).Append(qu.Eh()).Append(content).Append(qu.EI()); }
        sb.Append(qu.du());
        Obj(qu.dV());
        Obj(qu.dv());
        Obj($"{qu.dW()}{N(doc.Width * pt)}{qu.W()}{N(doc.Height * pt)}{qu.dw()}");
        // cs.Length is used as the stream length. This matches the byte count only because the
        // text is encoded as ASCII, one byte per character.
        Obj($"{qu.dX()}{cs.Length}{qu.dx()}{cs}{qu.dY()}");
        int xref = sb.Length;
        // The entry count is one more than the object count, leaving room for entry 0.
        sb.Append(qu.dy()).Append(offsets.Count + 1).Append(qu.dZ());
        foreach (var off in offsets) sb.Append(off.ToString(qu.dz()) + qu.EA());
        sb.Append($"{qu.Ea()}{offsets.Count + 1}{qu.EB()}{xref}{qu.Eb()}");
        // ASCII encoding keeps character positions equal to byte positions, which the recorded
        // xref offsets depend on.
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>EPS (vector PostScript, mm -> pt), Y flipped.</summary>
    public static string Eps(Doc doc, ExportOptions o)
    {
        static string N(double v) => v.ToString(qu.Dr(), CultureInfo.InvariantCulture);
        double pt = 72.0 / 25.4;
        var sb = new StringBuilder();
        // The size in points is rounded up to whole integers, so 100×50 mm gives 284×142.
        sb.Append(qu.EC()).Append((int)Math.Ceiling(doc.Width * pt)).Append(qu.W()).Append((int)Math.Ceiling(doc.Height * pt)).Append(qu.Ec());
        foreach (var L in doc.Layers)
        {
            if (!L.Visible) continue;
            // The layer colour is written once per layer and applies to all of its shapes.
            sb.Append(N(L.Color.R / 255.0)).Append(qu.W()).Append(N(L.Color.G / 255.0)).Append(qu.W()).Append(N(L.Color.B / 255.0)).Append(qu.ED());
            foreach (var s in L.Shapes)
            {
                sb.Append(qu.Ed());
                foreach (var c in s.Contours)
                {
                    if (c.Pts.Count < 2) continue;
                    for (int i = 0; i < c.Pts.Count; i++)
                    {
                        double px = (o.Mirror ? doc.Width - c.Pts[i].X : c.Pts[i].X) * pt;
                        double py = (doc.Height - c.Pts[i].Y) * pt;
                        sb.Append(N(px)).Append(qu.W()).Append(N(py)).Append(qu.W()).Append(i == 0 ? qu.Ee() : qu.EE()).Append(qu.am());
                    }
                    if (c.Closed) sb.Append(qu.EF());
                }
                sb.Append(s.HasOpen ? qu.EG() : qu.Ef());
            }
        }
        sb.Append(qu.Eg());
        return sb.ToString();
    }

    /// <summary>Tiling into a grid of <paramref name="tw"/>×<paramref name="th"/> pages with overlap
    /// (so the pieces fit together). Returns tiles with indices (row, col) and the
    /// geometry already clipped and repositioned to the tile origin.</summary>
    public static List<(int Row, int Col, Doc Doc)> Tile(Doc doc, double tw, double th, double overlap)
    {
        var res = new List<(int, int, Doc)>();
        // The step between tiles is the page size minus the overlap. For a width of 1000, tw=600
        // and overlap=20: ceil(980/580) gives 2 columns starting at x=0 and x=580. Max(1, …) keeps
        // the step positive when the overlap is at least as large as the page.
        int cols = (int)Math.Ceiling((doc.Width - overlap) / Math.Max(1, tw - overlap));
        int rows = (int)Math.Ceiling((doc.Height - overlap) / Math.Max(1, th - overlap));
        cols = Math.Max(cols, 1); rows = Math.Max(rows, 1);
        for (int r = 0; r < rows; r++)
            for (int cIx = 0; cIx < cols; cIx++)
            {
                // Neighbouring tiles share a band of exactly `overlap`. The second tile covers
                // 580–1180 against the first tile's 0–600.
                double x0 = cIx * (tw - overlap), y0 = r * (th - overlap);
                var strip = new Rect(x0, y0, tw, th);
                // Every tile is a full tw×th page, including the partial tiles at the right and
                // bottom edges.
                var tileDoc = new Doc { Width = tw, Height = th };
                foreach (var L in doc.Layers)
                {
                    if (!L.Visible) continue;
                    // Only the cut settings are carried over. Hidden layers are left out entirely.
                    var nl = new Layer { Name = L.Name, Color = L.Color, Cut = L.Cut, Speed = L.Speed, Force = L.Force, Passes = L.Passes };
                    foreach (var s in L.Shapes)
                    {
                        var ns = new Shape();
                        foreach (var c in s.Contours)
                            foreach (var part in ClipContour(c, strip))
                            {
                                // Clipped points are moved so that each tile's top-left corner
                                // becomes (0,0).
                                part.Pts = part.Pts.Select(p => new Point(p.X - x0, p.Y - y0)).ToList();
                                ns.Contours.Add(part);
                            }
                        // Shapes and layers that end up with nothing inside the tile are dropped.
                        if (ns.Contours.Count > 0) nl.Shapes.Add(ns);
                    }
                    if (nl.Shapes.Count > 0) tileDoc.Layers.Add(nl);
                }
                // Row and column indices start at 1.
                res.Add((r + 1, cIx + 1, tileDoc));
            }
        return res;
    }

    private static List<Contour> ClipContour(Contour c, Rect r)
    {
        var res = new List<Contour>();
        if (c.Pts.Count < 2) return res;
        // fully inside -> as is
        if (c.Pts.All(p => r.Contains(p))) { res.Add(c.Clone()); return res; }
        // segment clipping (Liang–Barsky); a gap in the clipped path starts a new open piece
        var pts = new List<Point>(c.Pts);
        // A closed contour gets its closing segment as an explicit edge, so that edge is clipped
        // too.
        if (c.Closed) pts.Add(pts[0]);
        Contour? curr = null;
        for (int i = 0; i < pts.Count - 1; i++)
        {
            if (Liang(pts[i], pts[i + 1], r, out var a, out var b))
            {
                // A clipped segment extends the current piece only if it starts within 1e-6 of
                // where the last one ended. Otherwise a new open piece begins. A closed contour
                // that crosses the edge can therefore come back as separate pieces.
                if (curr == null || (curr.Pts[^1] - a).Length > 1e-6)
                {
                    curr = new Contour { Closed = false };
                    curr.Pts.Add(a); res.Add(curr);
                }
                curr.Pts.Add(b);
            }
            else curr = null;
        }
        return res;
    }

    private static bool Liang(Point p0, Point p1, Rect r, out Point a, out Point b)
    {
        double t0 = 0, t1 = 1;
        double dx = p1.X - p0.X, dy = p1.Y - p0.Y;
        a = p0; b = p1;
        // The pairs p/q test the left, right, top and bottom edges. A negative q means the
        // segment's start lies outside that edge.
        var p = new[] { -dx, dx, -dy, dy };
        var q = new[] { p0.X - r.Left, r.Right - p0.X, p0.Y - r.Top, r.Bottom - p0.Y };
        for (int i = 0; i < 4; i++)
        {
            // A segment parallel to an edge is rejected if it lies outside that edge and otherwise
            // leaves the range unchanged.
            if (Math.Abs(p[i]) < 1e-12) { if (q[i] < 0) return false; continue; }
            double t = q[i] / p[i];
            // A negative p means the segment is entering, which raises t0. A positive p means it
            // is leaving, which lowers t1. If the range becomes empty, the segment misses the
            // rectangle.
            if (p[i] < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
        }
        // Example: (-5,5)→(5,5) in the rectangle 0–10 gives t0=0.5 and t1=1, so the segment is
        // clipped to (0,5)→(5,5).
        a = new Point(p0.X + t0 * dx, p0.Y + t0 * dy);
        b = new Point(p0.X + t1 * dx, p0.Y + t1 * dy);
        return true;
    }
}
