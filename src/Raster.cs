/*
 * Rasterizes closed shapes into a mask at an automatically chosen millimetre-per-pixel size.
 * Shapes are widened with a white stroke or narrowed with a black one, then the mask goes to
 * Tracer.MaskToShapes with a map back to millimetres.
 */
namespace SimpleSignman;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>Bitmap helpers for the raster-engrave path.</summary>
public static class Raster
{
    /// <summary>Picks a pixel size so the longer axis is ≤2400 cells and the
    /// total cell count stays ≤6M. Floors at 0.05mm.</summary>
    public static double ChooseRes(Rect r)
    {
        // Example: a 100×50 mm region gives 100/2400≈0.042, which is raised to the 0.05 mm floor,
        // giving about 2000×1000 cells.
        double res = Math.Max(Math.Max(r.Width, r.Height) / 2400, 0.05);
        while (r.Width / res * (r.Height / res) > 6e6) res *= 1.2;
        return res;
    }

    /// <summary>Rasterize filled outer shapes (each grown by growMm) to a mask,
    /// trace it back to mm coordinates. extraBlack lets the caller darken
    /// additional regions.</summary>
    public static List<Shape> Process(IEnumerable<Shape> shapes, double growMm, bool outerOnly,
        Action<DrawingContext>? extraBlack = null, Rect? extraBounds = null, double eps = 0.7)
    {
        var outerShapes = shapes.Where(s => !s.HasOpen).ToList();   // open lines don't fill
        var region = Rect.Empty;
        foreach (var s in outerShapes) region.Union(s.Bounds);
        if (region.IsEmpty) return new List<Shape>();
        // Padding of |growMm|+2 mm keeps grown outlines and their traced borders off the bitmap
        // edge.
        double pad = Math.Abs(growMm) + 2;
        region = new Rect(region.X - pad, region.Y - pad, region.Width + pad * 2, region.Height + pad * 2);
        double res = ChooseRes(region);
        int cw = (int)Math.Ceiling(region.Width / res) + 1;
        int ch = (int)Math.Ceiling(region.Height / res) + 1;

        var dv = new DrawingVisual();
        using (var de = dv.RenderOpen())
        {
            // The background is drawn before the transform, in pixel units. Shapes are then drawn
            // in millimetres, scaled by 1/res and shifted so the region's corner lands at pixel
            // (0,0).
            de.DrawRectangle(Brushes.Black, null, new Rect(0, 0, cw, ch));
            de.PushTransform(new MatrixTransform(1 / res, 0, 0, 1 / res, -region.X / res, -region.Y / res));
            Pen? fat = null;
            // A stroke is centred on the outline, so a width of 2*growMm adds growMm outside it;
            // round joins and caps give rounded offset corners.
            if (growMm > 0) fat = new Pen(Brushes.White, growMm * 2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            foreach (var s in outerShapes)
                de.DrawGeometry(Brushes.White, fat, s.ToGeometry(FillRule.EvenOdd));
            if (growMm < 0)
            {
                // A black stroke of width 2*|growMm| erases that much from the inside of each
                // filled shape.
                var pen = new Pen(Brushes.Black, -growMm * 2) { LineJoin = PenLineJoin.Round };
                foreach (var s in outerShapes) de.DrawGeometry(null, pen, s.ToGeometry(FillRule.EvenOdd));
            }
            extraBlack?.Invoke(de);
            de.Pop();
        }
        // At 96 dpi one drawing unit is one pixel. In Pbgra32 byte 0 is blue, so a value above 127
        // means white, which counts as filled.
        var rtb = new RenderTargetBitmap(cw, ch, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        var buf = new byte[cw * ch * 4];
        rtb.CopyPixels(buf, cw * 4, 0);
        var mask = new bool[cw * ch];
        for (int i = 0; i < mask.Length; i++) mask[i] = buf[i * 4] > 127;
        // Loops under 6 square pixels are dropped.
        return Tracer.MaskToShapes(mask, cw, ch, p => new Point(region.X + p.X * res, region.Y + p.Y * res), eps, 6.0, outerOnly);
    }
}
