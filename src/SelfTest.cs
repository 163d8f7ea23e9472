/*
 * Runs the sign-cutting pipeline end to end without a window and collects one report line per
 * check through the local L helper. A rendered sample image has its background removed, is
 * quantized into colour masks and traced into layers of one Doc. A text layer is then added, and
 * the same Doc feeds the planner, the exporters, the importers and project save/load. Later checks
 * build their own small documents for blade offset, circle tracing, rotation and weeding boxes.
 * The update feed, licence and remote job checks use files written under outDir. Order matters,
 * because later steps reuse doc, text, grown and the exported files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SimpleSignman;

/// <summary>
/// Headless smoke test: exercises the image→trace→vector→plot pipeline without UI
/// and returns a text report of the results.
/// </summary>
public static class SelfTest
{
    /// <summary>
    /// Creates outDir if needed and writes every output file there. Only the guarded download step
    /// catches an exception, so any other failure propagates and ends the run without a report.
    /// </summary>
    public static string Run(string outDir)
    {
        var sb = new StringBuilder();
        // Report lines appear in call order, since every check appends through this one helper.
        void L(string s) => sb.AppendLine(s);
        Directory.CreateDirectory(outDir);

        // build a test image: white bg, red circle, blue rect, black text
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, 600, 400));
            dc.DrawEllipse(Brushes.Red, null, new Point(150, 200), 100, 100);
            dc.DrawRectangle(Brushes.Blue, null, new Rect(330, 60, 200, 120));
            var ft = new FormattedText("PLOT", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface(Loc.s("SelfTestText")), 110, Brushes.Black, 1);
            dc.DrawText(ft, new Point(300, 230));
        }
        // A 600 by 400 target at 96 dpi matches the drawing one pixel per unit, so the shapes are
        // neither clipped nor scaled.
        var rtb = new RenderTargetBitmap(600, 400, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(dv);
        // T1 reports the resulting W and H, which the transparency percentage and PlotPt later
        // divide by.
        var img = ImageOps.FromBitmap(rtb, 1800);
        L(Loc.f("T1", img.W, img.H));
        // Place puts the image on a 300 by 200 area at 10,10 of the document, and PlotPt depends
        // on it.
        img.Place = new Rect(10, 10, 300, 200);

        var bg = ImageOps.RemoveBackgroundAuto(img, 30);
        int transparent = 0;
        // Alpha is every fourth byte from index 3 in BGRA order, so this counts fully transparent
        // pixels.
        for (int i = 3; i < bg.Bgra.Length; i += 4) if (bg.Bgra[i] == 0) transparent++;
        L(Loc.f("T2", 100.0 * transparent / (img.W * img.H)));

        // Scales pixel coordinates into document units. For any W, pixel x = W/2 maps to 10 +
        // (W/2)*300/W = 160, and y = H/2 maps to 10 + 100 = 110.
        Point PlotPt(Point p) => new(img.Place.X + p.X * img.Place.Width / img.W,
                                     img.Place.Y + p.Y * img.Place.Height / img.H);
        // A 320 by 220 document leaves 10 units of margin right of and below the placed image,
        // which ends at 310 and 210.
        var doc = new Doc { Width = 320, Height = 220, Image = bg };
        var sw = Stopwatch.StartNew();
        // Each colour's mask becomes one layer. The stopwatch covers both quantizing and tracing
        // of all layers for T4.
        foreach (var (col, mask) in ImageOps.Quantize(bg, 3, true))
        {
            var shapes = Tracer.MaskToShapes(mask, bg.W, bg.H, PlotPt, 0.8, 30.0, false, 2, true);
            var layer = new Layer { Name = Palette.Name(col), Color = col };
            layer.Shapes.AddRange(shapes);
            doc.Layers.Add(layer);
            // Besides the shape count, the report sums points over all contours and counts every
            // contour after a shape's first.
            L(Loc.f("T3", layer.Name, Palette.Hex(col), shapes.Count,
                shapes.Sum(s => s.Contours.Sum(c => c.Pts.Count)),
                shapes.Sum(s => s.Contours.Count - 1)));
        }
        L(Loc.f("T4", sw.ElapsedMilliseconds));

        var text = ShapeFactory.FromText(new TextInfo { Text = Loc.s("SelfTestText"), Font = "DejaVu Sans", Size = 40 }, new Point(20, 20));
        L(Loc.f("T5", text.Count, text.Sum(s => s.Contours.Count - 1)));

        // stroke processing
        var plain = Raster.Process(text, 0, false);
        L(Loc.f("T6", plain.Count));
        var grown = Raster.Process(text, 2, false);
        L(Loc.f("T7", grown.Count, BoundsOf(text), BoundsOf(grown)));
        var joined = Raster.Process(text, 3, true, null, null);
        L(Loc.f("T8", joined.Count, joined.Sum(s => s.Contours.Count - 1)));

        // extra drawing callback: a thick vertical line across a rectangle
        var rect = ShapeFactory.Rect(0, 0, 100, 50);
        // The callback draws a 10-wide black line at x = 50 from y = -5 to 55, overhanging the
        // 50-high rectangle on both sides so it crosses it fully. T9 then lists the width of each
        // resulting shape.
        var split = Raster.Process(new[] { rect }, 0, false,
            dc => {
                var g = new StreamGeometry();
                using (var ctx = g.Open()) { ctx.BeginFigure(new Point(50, -5), false, false); ctx.LineTo(new Point(50, 55), true, false); }
                dc.DrawGeometry(null, new Pen(Brushes.Black, 10), g);
            });
        L(Loc.f("T9", split.Count, string.Join(Loc.s("T9sep"), split.Select(s => s.Bounds.Width.ToString(Loc.s("Fmt1"))))));

        // plan + HPGL/DXF/SVG/EPS/PDF/GPGL
        var opts = new ExportOptions { Overcut = 1 };
        // The text layer is added after tracing, so it is the last layer. The preview relies on
        // that when it draws doc.Layers.Last() and excludes this name from filling.
        doc.Layers.Add(new Layer { Name = Loc.s("CutLayerName"), Color = Colors.Black, Shapes = text });
        // HPGL and GPGL both take this plan, while DXF, SVG, PDF and EPS are built straight from
        // the doc.
        var plan = CutPlanner.Plan(doc, opts);
        var hpgl = CutPlanner.Hpgl(doc, plan, opts);
        File.WriteAllText(Path.Combine(outDir, Loc.f("Out1", "hpgl")), hpgl);
        File.WriteAllText(Path.Combine(outDir, Loc.f("Out1", "dxf")), CutPlanner.Dxf(doc, opts));
        File.WriteAllText(Path.Combine(outDir, Loc.f("Out1", "svg")), CutPlanner.Svg(doc, opts, false));
        File.WriteAllBytes(Path.Combine(outDir, Loc.f("Out1", "pdf")), CutPlanner.Pdf(doc, opts));
        File.WriteAllText(Path.Combine(outDir, Loc.f("Out1", "eps")), CutPlanner.Eps(doc, opts));
        // GPGL is written as Latin-1 instead of the default UTF-8.
        File.WriteAllText(Path.Combine(outDir, Loc.f("Out1", "gpgl")), CutPlanner.Gpgl(doc, plan, opts), Encoding.Latin1);
        // Math.Min keeps the slice valid when the output is shorter than 70 characters. Semicolons
        // become line breaks so each command shows on its own line.
        L(Loc.f("T10", hpgl.Length, hpgl[..Math.Min(70, hpgl.Length)].Replace(";", "\n")));

        // import round-trips
        var imp = Importers.ImportPlt(Path.Combine(outDir, Loc.f("Out1", "hpgl")), 40, out double iw, out double ih);
        L(Loc.f("T11", imp.Count, imp.Sum(l => l.Shapes.Count), iw, ih));
        var ims = Importers.ImportSvg(Path.Combine(outDir, Loc.f("Out1", "svg")), out double sw2, out double sh2);
        L(Loc.f("T12", ims.Count, ims.Sum(l => l.Shapes.Count), sw2, sh2));

        // project save/load
        ProjectIO.Save(doc, Path.Combine(outDir, Loc.f("Out1", "sml")));
        var loaded = ProjectIO.Load(Path.Combine(outDir, Loc.f("Out1", "sml")));
        // T13 includes whether the background image survived the round trip.
        L(Loc.f("T13", loaded.Layers.Count, loaded.Layers.Sum(l => l.Shapes.Count), loaded.Image != null));

        // knife blade offset
        var km = new Doc { Width = 50, Height = 50 };
        var kl = new Layer { Name = Loc.s("KnifeLayerName") }; kl.Shapes.Add(ShapeFactory.Rect(10, 10, 20, 20)); km.Layers.Add(kl);
        // A 20 by 20 square is planned with a blade value of 0.5, and the first piece of the first
        // layer is inspected. T15 relies on PreMove being set in that case.
        var kp = CutPlanner.Plan(km, new ExportOptions { Blade = 0.5 })[0].Item2[0];
        var kb = Geo.BoundsOf(kp.Pts);
        L(Loc.f("T15", kp.Pts.Count, kp.PreMove!.Value.X, kp.PreMove!.Value.Y, kp.Pts[0].X, kp.Pts[0].Y, kb.X, kb.Y, kb.Right, kb.Bottom));
        // The same square without a blade. T16 adds a marker only if a PreMove is still present.
        var kp0 = CutPlanner.Plan(km, new ExportOptions())[0].Item2[0];
        L(Loc.f("T16", kp0.Pts.Count, kp0.PreMove.HasValue ? " +tool-down" : ""));

        var ellipse = ShapeFactory.Ellipse(0, 0, 30, 30);
        L(Loc.f("T17", ellipse.Contours[0].Pts.Count));

        // 300px circle of radius 100, traced as polygon and smoothed
        var circMask = new bool[300 * 300];
        for (int y = 0; y < 300; y++) for (int x = 0; x < 300; x++)
            circMask[y * 300 + x] = (x - 150) * (double)(x - 150) + (y - 150) * (double)(y - 150) < 100 * 100;
        // Both traces use the identity mapping and identical parameters except the last flag, so
        // T18 isolates its effect.
        Shape poly = Tracer.MaskToShapes(circMask, 300, 300, p => p, 0.8, 10, false, 2, false)[0];
        Shape smooth = Tracer.MaskToShapes(circMask, 300, 300, p => p, 0.8, 10, false, 2, true)[0];
        // Maximum radial error of any point from the ideal radius of 100.
        double Dev(Shape s) => s.Contours[0].Pts.Max(p => Math.Abs(Math.Sqrt((p.X - 150) * (p.X - 150) + (p.Y - 150) * (p.Y - 150)) - 100));
        double MaxSeg(Shape s) {
            var pts = s.Contours[0].Pts;
            // The modulo wraps the last index to 0, so the closing edge from the last point back
            // to the first is measured too.
            return Enumerable.Range(0, pts.Count).Max(i => (pts[(i + 1) % pts.Count] - pts[i]).Length);
        }
        L(Loc.f("T18", poly.Contours[0].Pts.Count, Dev(poly), MaxSeg(poly),
            smooth.Contours[0].Pts.Count, Dev(smooth), MaxSeg(smooth)));

        // plotter orientation for all 4 rotations
        var rotDoc = new Doc { Width = 300, Height = 100 };
        // Maps the document's opposite corners for each rotation. The absolute differences show
        // which plotter axis receives the 300 side and which the 100 side.
        foreach (int r in new[] { 0, 90, 180, 270 })
        {
            var o = new ExportOptions { Rotate = r };
            var a0 = CutPlanner.ToPlotter(new Point(0, 0), rotDoc, o);
            var a1 = CutPlanner.ToPlotter(new Point(300, 100), rotDoc, o);
            L(Loc.f("T20", r, a0.X, a0.Y, a1.X, a1.Y, Math.Abs(a1.X - a0.X), Math.Abs(a1.Y - a0.Y)));
        }

        // HPGL coordinate extents
        {
            var rd = new Doc { Width = 400, Height = 300 };
            var rl = new Layer { Name = Loc.s("Cut") };
            rl.Shapes.Add(new Shape { Contours = { new Contour { Closed = true,
                Pts = { new Point(10, 10), new Point(166, 10), new Point(166, 116), new Point(10, 116) } } } });
            rd.Layers.Add(rl);
            var ropt = new ExportOptions { Rotate = 270, Units = 40.0 };
            // The report divides the largest matched coordinates by the same 40 to express them in
            // document units.
            var rt = CutPlanner.Hpgl(rd, CutPlanner.Plan(rd, ropt, true), ropt);
            long mx = 0, my = 0;
            // Matches only unsigned integer pairs that follow PU, PD or PA.
            foreach (System.Text.RegularExpressions.Match me in System.Text.RegularExpressions.Regex.Matches(rt, "(?:PU|PD|PA)(\\d+),(\\d+)"))
            { mx = Math.Max(mx, long.Parse(me.Groups[1].Value)); my = Math.Max(my, long.Parse(me.Groups[2].Value)); }
            L(Loc.f("T26", mx / 40.0, my / 40.0));

            // weed boxes with a nominal shape added to the same layer
            var nominal = new Shape { Contours = { new Contour { Closed = true,
                Pts = { new Point(300, 200), new Point(320, 200), new Point(320, 210), new Point(300, 210) } } } };
            // The nominal rectangle is placed in the existing layer and also passed to Plan
            // separately, before weed boxes are added to the plan.
            rl.Shapes.Add(nominal);
            var wopt2 = new ExportOptions { Rotate = 270, Units = 40.0, StartAtPen = true, BoxMargin = 5 };
            var wplan2 = CutPlanner.AddWeedBoxes(CutPlanner.Plan(rd, wopt2, true, [nominal]), wopt2);
            var wt = CutPlanner.Hpgl(rd, wplan2, wopt2);
            double wide = 0, whigh = 0; long wxMin = long.MaxValue;
            foreach (System.Text.RegularExpressions.Match me in System.Text.RegularExpressions.Regex.Matches(wt, "(?:PU|PD|PA)(\\d+),(\\d+)"))
            {
                long px = long.Parse(me.Groups[1].Value), py = long.Parse(me.Groups[2].Value);
                // wxMin keeps the smallest value seen in either coordinate.
                wide = Math.Max(wide, px); whigh = Math.Max(whigh, py); wxMin = Math.Min(wxMin, Math.Min(px, py));
            }
            L(Loc.f("T28", wplan2[0].Item2.Count, wide / 40.0, whigh / 40.0, wxMin, CutPlanner.AcrossVinyl(rd, wplan2, wopt2)));

            // update feed: check, download, broken feed, then no update
            {
                var feed = Path.Combine(outDir, Loc.s("FakeFeedDir"));
                Directory.CreateDirectory(feed);
                var dl = Path.Combine(feed, Loc.s("PackageZip"));
                // The feed package holds eight fixed bytes. Its SHA-256 hex is written into the
                // version file between two fixed fragments.
                File.WriteAllBytes(dl, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
                var sha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(dl)));
                File.WriteAllText(Path.Combine(feed, Loc.s("VersionJson")), Loc.s("VersionJsonPre") + sha + Loc.s("VersionJsonPost"));
                // Task.Run plus GetResult blocks until the async check finishes, running it off
                // the caller's synchronization context.
                var upd = Task.Run(() => Updater.CheckAsync(feed)).GetAwaiter().GetResult();
                L(Loc.f("T29", Updater.Current, upd?.Version ?? Loc.s("UpdNone")));
                var zip = Task.Run(() => Updater.DownloadAsync(upd!, _ => { })).GetAwaiter().GetResult();
                L(Loc.f("T30", new FileInfo(zip).Length));
                // The version file is replaced. Only InvalidDataException from the combined check
                // and download is caught and reported; any other exception ends the run.
                File.WriteAllText(Path.Combine(feed, Loc.s("VersionJson")), Loc.s("VersionJsonOK"));
                try { Task.Run(async () => await Updater.DownloadAsync((await Updater.CheckAsync(feed))!, _ => { })).GetAwaiter().GetResult(); L(Loc.s("T31NoEx")); }
                catch (InvalidDataException) { L(Loc.s("T31Ex")); }
                File.WriteAllText(Path.Combine(feed, Loc.s("VersionJson")), Loc.s("VersionJsonSame"));
                var none = Task.Run(() => Updater.CheckAsync(feed)).GetAwaiter().GetResult();
                L(Loc.s("T32") + (none == null ? Loc.s("UpdNone") : Loc.s("UpdHasAfterRestore")));
            }

            // preview PNG of all layers and the grown text outline, then tiling
            var png = new DrawingVisual();
            using (var dc = png.RenderOpen())
            {
                // Drawing at scale 4 matches the bitmap below, which is four times the document
                // size, here 1280 by 880 pixels.
                dc.PushTransform(new ScaleTransform(4, 4));
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, doc.Width, doc.Height));
                foreach (var l in doc.Layers.Where(l => l.Name != Loc.s("CutLayerName")))
                    dc.DrawGeometry(new SolidColorBrush(l.Color), new Pen(Brushes.DimGray, 0.15), l.Geo);
                dc.DrawGeometry(null, new Pen(Brushes.Black, 0.3), doc.Layers.Last().Geo);
                // Falls back to Geometry.Empty so an empty grown result does not fail on index 0.
                dc.DrawGeometry(null, new Pen(Brushes.Magenta, 0.2), new GeometryGroup { Children = { grown.Count > 0 ? grown[0].ToGeometry(FillRule.EvenOdd) : Geometry.Empty } });
                dc.Pop();
            }
            var rb = new RenderTargetBitmap((int)(doc.Width * 4), (int)(doc.Height * 4), 96, 96, PixelFormats.Pbgra32);
            rb.Render(png);
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(rb));
            using (var fs = File.Create(Path.Combine(outDir, Loc.s("PreviewPng")))) enc.Save(fs);

            // T33 reports how many tiles the full document yields.
            var tiles = CutPlanner.Tile(doc, 150, 110, 10);
            L(Loc.f("T33", tiles.Count));
        }

        // Licence and remote job checks run last. The remote job check receives doc with every
        // layer, including the text layer.
        LicenceTest(outDir, L);
        RemoteJobTest(doc, L);

        return sb.ToString();
    }

    /// <summary>Remote job round-trip: Plan→JSON→Build must reproduce byte-identical HPGL for every piece.</summary>
    static void RemoteJobTest(Doc doc, Action<string> L)
    {
        // The three option sets vary rotation, mirroring, flipping, start point, box margin, blade
        // and overcut, so the round trip is checked under different settings.
        var cases = new[] {
            (Loc.s("J1"), new ExportOptions { Rotate = 270 }),
            (Loc.s("J2"), new ExportOptions { Rotate = 90, Mirror = true, BoxMargin = 5, Blade = 0.25, Overcut = 1 }),
            (Loc.s("J3"), new ExportOptions { Rotate = 180, FlipX = true, StartAtPen = true, BoxMargin = 3 }),
        };
        foreach (var (name, opt) in cases)
        {
            var plan = CutPlanner.Plan(doc, opt);
            var jobs = JobData.FromDoc(doc, plan, opt, null);
            int ok = 0;
            // Assumes jobs and plan share indexes. Reference HPGL is built from piece i alone,
            // with weed boxes. A piece counts only if the job rebuilt from JSON reports no Problem
            // and produces identical HPGL.
            for (int i = 0; i < plan.Count; i++)
            {
                var h1 = CutPlanner.Hpgl(doc, CutPlanner.AddWeedBoxes([plan[i]], opt), opt);
                var j = System.Text.Json.JsonSerializer.Deserialize<JobData>(System.Text.Json.JsonSerializer.Serialize(jobs[i]))!;
                var (d2, p2, o2) = j.Build(opt);
                if (j.Problem() == null && CutPlanner.Hpgl(d2, p2, o2) == h1) ok++;
            }
            L(Loc.f("T34", name, ok, plan.Count));
        }
    }

    /// <summary>Licence: signature, machine binding, expiry and clock checks on generated tokens.</summary>
    static void LicenceTest(string outDir, Action<string> L)
    {
        // A fresh P-256 key each run means every token here is signed by a key only this method
        // holds. The public half is passed on as base64 SubjectPublicKeyInfo.
        using var ec = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var pub = Convert.ToBase64String(ec.ExportSubjectPublicKeyInfo());
        var file = Path.Combine(outDir, Loc.s("LicFile"));
        // A token is the encoded payload, a separator and the encoded ECDSA SHA-256 signature over
        // those same payload bytes.
        string Tok(string pc, string? exp) {
            var pay = Encoding.UTF8.GetBytes(Loc.f("LicPayload", pc, exp != null ? Loc.s("LicExpPrefix") + exp + Loc.s("LicExpPrefix") : Loc.s("LicExpNull")));
            return Base64Url(pay) + Loc.s("LicSep") + Base64Url(ec.SignData(pay, System.Security.Cryptography.HashAlgorithmName.SHA256));
        }
        // Writes the seen record protected for the current user with extra entropy, then loads a
        // Licence whose clock always returns at. Returns whether a current licence resulted.
        bool Go(string token, string pc, DateTimeOffset at, DateTimeOffset seen) {
            var seenBytes = Encoding.UTF8.GetBytes(Loc.f("LicSeen", token, seen));
            File.WriteAllBytes(file, System.Security.Cryptography.ProtectedData.Protect(seenBytes, Encoding.UTF8.GetBytes(Loc.s("LicEntropy")),
                System.Security.Cryptography.DataProtectionScope.CurrentUser));
            var v = new A.b(Loc.s("CfgSlug"), pub, file, pc, () => at);
            v.d();
            return v.A != null;
        }
        // Every case is an offset from t, and t is also the last-seen time except in case six.
        var t = new DateTimeOffset(2027, 1, 10, 0, 0, 0, TimeSpan.Zero);
        var tok = Tok(Loc.s("LicTestTPM"), null);
        var inf = A.a.A(tok, pub);
        L(Loc.f("T35", inf?.act, inf?.A(Loc.s("LicFeature"))));
        // Keeps the second dot-separated part of the real token and pairs it with a different
        // payload, so the signature check must reject it.
        var forged = tok.Split('.')[1] is { } mid
            ? Base64Url(Encoding.UTF8.GetBytes(Loc.s("LicForgedPayload"))) + Loc.s("LicSep") + mid : "";
        L(Loc.s("T36") + (A.a.A(forged, pub) == null ? Loc.s("LicFail") : Loc.s("LicPass")));
        // The cases in order are: same machine a day later; another machine; fifteen days later; a
        // token with an expiry, checked three days later; a day before t; a clock behind the seen
        // time; and five minutes before t.
        L(Loc.f("LicCase1", Go(tok, Loc.s("LicTestTPM"), t.AddDays(1), t)));
        L(Loc.f("LicCase2", Go(tok, Loc.s("LicOtherPc"), t.AddDays(1), t)));
        L(Loc.f("LicCase3", Go(tok, Loc.s("LicTestTPM"), t.AddDays(15), t)));
        L(Loc.f("LicCase4", Go(Tok(Loc.s("LicTestTPM"), Loc.s("LicExpDate")), Loc.s("LicTestTPM"), t.AddDays(3), t)));
        L(Loc.f("LicCase5", Go(tok, Loc.s("LicTestTPM"), t.AddDays(-1), t)));
        L(Loc.f("LicCase6", Go(tok, Loc.s("LicTestTPM"), t.AddDays(2), t.AddDays(5))));
        L(Loc.f("LicCase7", Go(tok, Loc.s("LicTestTPM"), t.AddMinutes(-5), t)));
        File.Delete(file);
        // Checks that MachineId is stable across calls and always 64 characters long.
        L(Loc.s("T37") + (A.C.A() == A.C.A() && A.C.A().Length == 64 ? Loc.s("LicStaffOk") : Loc.s("LicStaffBad")));
    }

    /// <summary>
    /// Starts from Rect.Empty, so an empty sequence yields Rect.Empty.
    /// </summary>
    internal static Rect BoundsOf(IEnumerable<Shape> s) { var r = Rect.Empty; foreach (var x in s) r.Union(x.Bounds); return r; }
    /// <summary>
    /// Base64url without padding. For example, bytes FB FF become "+/8=" in base64, then "-_8".
    /// </summary>
    internal static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
