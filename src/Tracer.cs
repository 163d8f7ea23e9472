/*
 * Turns a boolean pixel mask into nested outline shapes: TraceLoops walks pixel-edge boundaries
 * into closed corner polylines, and MaskToShapes drops tiny loops. It then either blurs long loops
 * or corner-cuts short ones, simplifies each with a Ramer–Douglas–Peucker pass that is split so
 * the wrap seam is handled, optionally resamples it into Hermite curves, and maps it to output
 * coordinates. Group nests the contours by area and containment into shapes with holes, and is
 * also called directly for glyph outlines. All work is in pixel units until the map step, so eps
 * and the curve step are in pixels.
 */
namespace SimpleSignman;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

/// <summary>
/// Traces filled-pixel mask into closed, boundary-hugging polygons. Contour hugs
/// subpixel boundary by blurring+decimating the pixel-corner polyline. Shared by
/// raster-engrave preview (imported) and outline creation (drawn).
/// </summary>
public static class Tracer
{
    /// <summary>Marching-squares on pixel corners: every boundary as a
    /// closed polyline of corner points in pixel units.</summary>
    public static List<List<Point>> TraceLoops(bool[] m, int w, int h)
    {
        // Corners form a (w+1)×(h+1) grid, and corner (x,y) has index y*cw+x. A corner can have
        // two outgoing boundary edges where two filled pixels touch only diagonally, hence out0
        // and out1, with -1 meaning none.
        int cw = w + 1;
        int n = cw * (h + 1);
        var out0 = new int[n];
        var out1 = new int[n];
        Array.Fill(out0, -1);
        Array.Fill(out1, -1);
        // Out-of-range cells count as empty, so pixels on the image border still get boundary
        // edges.
        bool S(int y, int x) => x >= 0 && x < w && y >= 0 && y < h && m[y * w + x];
        void Add(int from, int to)
        {
            if (out0[from] < 0) out0[from] = to;
            else out1[from] = to;
        }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                if (!S(y, x)) continue;
                bool u = S(y - 1, x), d = S(y + 1, x), l = S(y, x - 1), r = S(y, x + 1);
                // Each exposed side emits one directed edge: top left→right, right downward,
                // bottom right→left, left upward, so filled area stays on one consistent side.
                // Example: a lone pixel at (0,0) with w=1 gives corners 0→1→3→2→0.
                if (!u) Add(y * cw + x, y * cw + x + 1);
                if (!r) Add(y * cw + x + 1, (y + 1) * cw + x + 1);
                if (!d) Add((y + 1) * cw + x + 1, (y + 1) * cw + x);
                if (!l) Add((y + 1) * cw + x, y * cw + x);
            }

        var loops = new List<List<Point>>();
        for (int start = 0; start < n; start++)
        {
            // The same start is retried because a diagonal-touch corner can hold a second
            // unconsumed edge.
            while (out0[start] >= 0 || out1[start] >= 0)
            {
                var loop = new List<Point>();
                int p = start;
                do
                {
                    loop.Add(new Point(p % cw, p / cw));
                    int q;
                    // Edges are cleared as they are followed, so each is used in at most one loop
                    // and the outer scan ends.
                    if (out0[p] >= 0) { q = out0[p]; out0[p] = -1; }
                    else if (out1[p] >= 0) { q = out1[p]; out1[p] = -1; }
                    else break;
                    p = q;
                } while (p != start);
                // Four corners is the smallest possible loop, one isolated pixel.
                if (loop.Count >= 4) loops.Add(loop);
            }
        }
        return loops;
    }

    /// <summary>Drop polyline corners whose incidence is collinear (within 1e-9).</summary>
    private static List<Point> Decollinear(List<Point> p)
    {
        int n = p.Count;
        var o = new List<Point>(n);
        for (int i = 0; i < n; i++)
        {
            Point prev = p[(i - 1 + n) % n], cur = p[i], next = p[(i + 1) % n];
            // Cross product of the incoming and outgoing edges; zero means the corner sits on a
            // straight run, e.g. (1,0) between (0,0) and (2,0) is dropped.
            double cross = (cur.X - prev.X) * (next.Y - cur.Y) - (cur.Y - prev.Y) * (next.X - cur.X);
            if (Math.Abs(cross) > 1e-9) o.Add(cur);
        }
        return o;
    }

    /// <summary>Corner cutting: each edge is replaced by two points a quarter of
    /// the way in from its ends, at most 0.5 units from each end.</summary>
    private static List<Point> Smooth(List<Point> p)
    {
        int n = p.Count;
        var o = new List<Point>(n * 2);
        for (int i = 0; i < n; i++)
        {
            Point prev = p[i], next = p[(i + 1) % n];
            double len = (next - prev).Length;
            if (len < 1e-9) continue;                     // zero-length edge → drop
            // Example: a 1-unit edge gives t=0.25, with points at 0.25 and 0.75; a 4-unit edge
            // gives t=0.125, with points 0.5 from each end. The output has up to twice the input
            // count.
            double t = Math.Min(0.25, 0.5 / len);          // cap the cut at 0.5 units on long edges
            o.Add(new Point(prev.X + (next.X - prev.X) * t, prev.Y + (next.Y - prev.Y) * t));
            o.Add(new Point(next.X - (next.X - prev.X) * t, next.Y - (next.Y - prev.Y) * t));
        }
        return o;
    }

    /// <summary>Distance from p to segment a-b (Geo.SegDist).</summary>
    private static double PerpDist(Point p, Point a, Point b) => Geo.SegDist(p, a, b);

    /// <summary>Iterative Ramer–Douglas–Peucker: keep only the points needed
    /// to stay within eps. Endpoints always kept.</summary>
    private static List<Point> DP(List<Point> p, double eps)
    {
        int n = p.Count;
        if (n < 3) return new List<Point>(p);
        var keep = new bool[n];
        keep[0] = keep[n - 1] = true;
        var stack = new Stack<(int S, int E)>();
        stack.Push((0, n - 1));
        while (stack.Count > 0)
        {
            var (s, e) = stack.Pop();
            double worst = 0; int worstI = -1;
            for (int i = s + 1; i < e; i++)
            {
                double d = PerpDist(p[i], p[s], p[e]);
                if (d > worst) { worst = d; worstI = i; }
            }
            // A split happens only when the farthest point exceeds eps; that point is pinned and
            // both sub-ranges are revisited, so every dropped point ends within eps of the segment
            // that replaces it.
            if (worstI >= 0 && worst > eps) { keep[worstI] = true; stack.Push((s, worstI)); stack.Push((worstI, e)); }
        }
        var o = new List<Point>();
        for (int i = 0; i < n; i++) if (keep[i]) o.Add(p[i]);
        return o;
    }

    /// <summary>Simplify a closed loop. The loop is split at its first point and
    /// the point farthest from it, and each half is RDP'd so no point
    /// straddles the wrap seam.</summary>
    public static List<Point> SimplifyClosed(List<Point> p, double eps)
    {
        // Short or degenerate loops come back as the same list, not a copy.
        if (p.Count < 5) return p;
        // Pick the point farthest from p[0] as the second split index.
        int bestA = 0;
        double best = -1;
        for (int i = 1; i < p.Count; i++)
        {
            double d2 = (p[i] - p[0]).LengthSquared;
            if (d2 > best) { best = d2; bestA = i; }
        }
        if (bestA == 0) return p;
        // Splitting at p[0] and the farthest point forces both into the result, because DP always
        // keeps endpoints.
        var half1 = p.GetRange(0, bestA + 1);              // p[0]..p[bestA]
        var half2 = p.GetRange(bestA, p.Count - bestA);    // p[bestA]..end
        // Close the second half: also RDP-check the closing segment end→start.
        half2.Add(p[0]);
        var r1 = DP(half1, eps);
        var r2 = DP(half2, eps);
        // Stitch: drop duplicated seam point from each half.
        r1.RemoveAt(r1.Count - 1);
        r2.RemoveAt(r2.Count - 1);
        r1.AddRange(r2);
        return r1;
    }

    /// <summary>3-point moving average, repeated; endpoints wrap (closed loop).</summary>
    private static List<Point> Blur(List<Point> p, int passes)
    {
        int n = p.Count;
        var cur = p;
        for (int pass = 0; pass < passes; pass++)
        {
            var o = new List<Point>(n);
            for (int i = 0; i < n; i++)
            {
                Point a = cur[(i - 1 + n) % n], b = cur[i], c = cur[(i + 1) % n];
                // Each pass pulls every point toward its neighbours' mean, rounding staircase
                // steps and pulling sharp corners inward slightly. The point count never changes.
                o.Add(new Point((a.X + b.X + c.X) / 3.0, (a.Y + b.Y + c.Y) / 3.0));
            }
            cur = o;
        }
        return cur;
    }

    /// <summary>Curves: Hermite resampling of each edge of a closed loop. Tangents
    /// come from the neighbouring points (Catmull–Rom style); at a corner sharper
    /// than cornerDeg the edge's own direction is used instead, and an edge
    /// between two such corners stays straight.</summary>
    public static List<Point> CurveFit(List<Point> a, double cornerDeg = 35, double step = 1.5)
    {
        int n = a.Count;
        if (n < 4) return a;
        Vector Dir(Vector v) { double l = v.Length; return l < 1e-12 ? new Vector(0, 0) : v / l; }
        var turns = new bool[n];
        for (int i = 0; i < n; i++)
        {
            Vector A = a[i] - a[(i - 1 + n) % n], B = a[(i + 1) % n] - a[i];
            // AngleBetween returns signed degrees, so a turn sharper than cornerDeg either way
            // marks a corner. A vertex next to a zero-length edge never counts as one.
            turns[i] = A.Length > 1e-9 && B.Length > 1e-9 && Math.Abs(Vector.AngleBetween(A, B)) > cornerDeg;
        }
        var o = new List<Point>(n * 3);
        for (int i = 0; i < n; i++)
        {
            int i1 = (i + 1) % n;
            Point p0 = a[(i - 1 + n) % n], p1 = a[i], p2 = a[i1], p3 = a[(i + 2) % n];
            o.Add(p1);                          // original vertex preserved verbatim
            if (turns[i] && turns[i1]) continue;   // edge between two corners: keep straight
            double L = (p2 - p1).Length;
            // Example with step 1.5: a 4.5-unit edge gives subs=3 and inserts points at t=1/3 and
            // 2/3; an edge of 1.5 or less gets none.
            int subs = (int)Math.Ceiling(L / step);
            if (subs < 2) continue;
            // A smooth tangent points from the previous to the next vertex, scaled by this edge's
            // length. At a corner the chord itself is used, so the curve leaves that vertex along
            // the edge.
            Vector M0 = turns[i] ? p2 - p1 : Dir(p2 - p0) * L;         // tangent at p1
            Vector M1 = turns[i1] ? p2 - p1 : Dir(p3 - p1) * L;         // tangent at p2
            for (int k = 1; k < subs; k++)
            {
                double t = (double)k / subs, t2 = t * t, t3 = t2 * t;
                // Cubic Hermite basis. t stays strictly between 0 and 1 because p1 is already
                // added and p2 is added when the next edge is processed.
                double h00 = 2 * t3 - 3 * t2 + 1, h10 = t3 - 2 * t2 + t, h01 = -2 * t3 + 3 * t2, h11 = t3 - t2;
                o.Add(new Point(h00 * p1.X + h10 * M0.X + h01 * p2.X + h11 * M1.X,
                                h00 * p1.Y + h10 * M0.Y + h01 * p2.Y + h11 * M1.Y));
            }
        }
        return o;
    }

    /// <summary>Traced, smoothed, simplified contours from a mask (pixel grid),
    /// passed through map and grouped into shapes. curves=false keeps the polyline.</summary>
    public static List<Shape> MaskToShapes(bool[] mask, int w, int h, Func<Point, Point> map, double eps, double minAreaPx, bool outerOnly = false, int smoothPasses = 2, bool curves = true)
    {
        var cs = new List<Contour>();
        foreach (var raw in TraceLoops(mask, w, h))
        {
            // Area is measured on the raw pixel loop, so minAreaPx is in square pixels.
            if (Math.Abs(new Contour { Pts = raw }.SignedArea()) < minAreaPx) continue;   // dot noise
            List<Point> p;
            // Blurring needs enough points to average over. Short loops are corner-cut instead,
            // which adds points.
            if (raw.Count >= 16 && smoothPasses > 0) p = Blur(raw, smoothPasses);     // blur replaces decollinear+Smooth
            else p = Smooth(Decollinear(raw));                                       // short loops
            if (p.Count < 3) continue;
            // eps is in pixel units because map is applied only afterwards.
            p = SimplifyClosed(p, eps);
            if (p.Count < 3) continue;
            if (curves) p = CurveFit(p);
            cs.Add(new Contour { Pts = p.Select(map).ToList() });
        }
        return Group(cs, outerOnly);
    }

    public static List<Shape> Group(List<Contour> cs, bool outerOnly)
    {
        int n = cs.Count;
        var area = new double[n]; var bnd = new Rect[n];
        for (int i = 0; i < n; i++) { area[i] = Math.Abs(cs[i].SignedArea()); bnd[i] = Geo.BoundsOf(cs[i].Pts); }
        // Largest first, so any container is placed before the contours it can hold.
        var idx = Enumerable.Range(0, n).OrderByDescending(i => area[i]).ToList();
        var depth = new int[n]; var parent = new int[n];
        Array.Fill(parent, -1);
        for (int k = 0; k < idx.Count; k++)
        {
            int ci = idx[k]; var t = cs[ci].Pts[0];
            int par = -1;
            for (int j = 0; j < k; j++)
            {
                int cj = idx[j];
                // Only the first point is tested, with the cheap bounds check first. Because
                // candidates run from large to small, the last match is the smallest container,
                // the immediate parent.
                if (bnd[cj].Contains(t) && Geo.PointInPoly(t, cs[cj].Pts)) par = cj;
            }
            parent[ci] = par; depth[ci] = par < 0 ? 0 : depth[par] + 1;
        }
        var shapeOf = new Shape[n];
        var shapes = new List<Shape>();
        foreach (var ci in idx)
        {
            // Even depth is an outline that starts its own shape. Odd depth is a hole joined to
            // its parent's shape, or dropped when outerOnly is set. An island inside a hole has
            // depth 2 and becomes a separate shape.
            if (depth[ci] % 2 == 0) { var s = new Shape(); s.Contours.Add(cs[ci]); shapeOf[ci] = s; shapes.Add(s); }
            else if (!outerOnly && parent[ci] >= 0 && shapeOf[parent[ci]] != null) shapeOf[parent[ci]].Contours.Add(cs[ci]);
        }
        foreach (var s in shapes) s.Normalize();
        return shapes;
    }
}
