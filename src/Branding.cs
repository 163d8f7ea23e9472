/*
 * Draws the brand icon on a 256-unit square design grid and reuses it for a square icon at any
 * pixel size, a wide logo with two text lines, and a multi-size icon file. DrawIcon holds all of
 * the icon's geometry. IconPng and LogoPng scale it through RenderPng, which turns drawing
 * commands into PNG bytes. WriteIco packs several IconPng results into one file. MakeAssets is the
 * entry point and calls all of these to write every asset into one folder.
 */
using System;
using System.IO;
using System.Linq;

namespace SimpleSignman
{
    // ===================== BRANDING (in-app) =====================
    public static class Branding
    {
        /// <summary>The folder under the temp path that holds the program's own temp files.</summary>
        public const string Slug = "SimpleSignman";

        /// <summary>Shared palette for the icon and logo.</summary>
        static readonly System.Windows.Media.Color Indigo = System.Windows.Media.Color.FromRgb(0x4B, 0x0E, 0x9A);
        static readonly System.Windows.Media.Color Yellow = System.Windows.Media.Color.FromRgb(0xFF, 0xF2, 0x00);
        static readonly System.Windows.Media.Color Pink = System.Windows.Media.Color.FromRgb(0xFF, 0x2D, 0x95);
        static readonly System.Windows.Media.Color Green = System.Windows.Media.Color.FromRgb(0x39, 0xFF, 0x14);
        static readonly System.Windows.Media.Color Purple = System.Windows.Media.Color.FromRgb(0x7B, 0x2F, 0xF7);

        /// <summary>
        /// Fills a closed three-point figure with no outline; the icon's corner triangles use it.
        /// </summary>
        static void Tri(System.Windows.Media.DrawingContext dc, System.Windows.Media.Brush fill,
            System.Windows.Point a, System.Windows.Point b, System.Windows.Point c)
        {
            var g = new System.Windows.Media.StreamGeometry();
            // Because the figure is closed, the fill runs back from c to a without an explicit
            // third LineTo.
            using (var ctx = g.Open()) { ctx.BeginFigure(a, true, true); ctx.LineTo(b, true, false); ctx.LineTo(c, true, false); }
            dc.DrawGeometry(fill, null, g);
        }

        /// <summary>Draw the icon into a DrawingContext; assumes 256x256 design space.</summary>
        public static void DrawIcon(System.Windows.Media.DrawingContext dc)
        {
            // Rounded square, gradient
            var gs = new System.Windows.Media.GradientStopCollection();
            // Pink at the top-left corner fades to Purple at the bottom-right, since the brush's
            // start and end points are relative to the shape's bounds.
            gs.Add(new System.Windows.Media.GradientStop(Pink, 0));
            gs.Add(new System.Windows.Media.GradientStop(Purple, 1));
            var bg = new System.Windows.Media.LinearGradientBrush(gs, new System.Windows.Point(0, 0), new System.Windows.Point(1, 1));
            dc.DrawRoundedRectangle(bg, null, new System.Windows.Rect(8, 8, 240, 240), 54, 54);
            // The clip matches the rounded square, so the corner triangles that begin at (8,8) are
            // trimmed to the rounded corner; Pop must come before the card so later shapes are not
            // clipped.
            dc.PushClip(new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(8, 8, 240, 240), 54, 54));
            // Two triangles top-left
            Tri(dc, new System.Windows.Media.SolidColorBrush(Green), new System.Windows.Point(8, 8), new System.Windows.Point(120, 8), new System.Windows.Point(8, 120));
            // Drawn after the larger triangle, so this smaller one sits on top of it in the same
            // corner.
            Tri(dc, new System.Windows.Media.SolidColorBrush(Yellow), new System.Windows.Point(8, 8), new System.Windows.Point(70, 8), new System.Windows.Point(8, 70));
            dc.Pop();
            // Card
            dc.DrawRoundedRectangle(System.Windows.Media.Brushes.White, new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(Indigo), 6), new System.Windows.Rect(36, 56, 184, 132), 18, 18);
            // Dashed border
            var dash = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(Pink), 7)
            { DashStyle = new System.Windows.Media.DashStyle(new double[] { 2.2, 1.7 }, 0), StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round, DashCap = System.Windows.Media.PenLineCap.Round, LineJoin = System.Windows.Media.PenLineJoin.Round };
            // Inset 16 units inside the card. Dash lengths are multiples of the 7-unit pen width,
            // giving about 15.4-unit dashes and 11.9-unit gaps.
            dc.DrawRoundedRectangle(null, dash, new System.Windows.Rect(52, 72, 152, 100), 9, 9);
            // Sig text with offset shadow
            var tf = new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily(ka.qu.T()), System.Windows.FontStyles.Normal, System.Windows.FontWeights.Black, System.Windows.FontStretches.Normal);
            var ftOut = new System.Windows.Media.FormattedText(ka.qu.bo(), System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, tf, 108, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(31, 224, 0)), 1.0);
            // The shadow copy is drawn first so the main text covers it. Both copies are centred
            // on (128,122), and this one sits 6 right and 6 lower than the main text, which is
            // lifted by 2.
            dc.DrawText(ftOut, new System.Windows.Point(128 - ftOut.Width / 2 + 6, 122 - ftOut.Height / 2 + 4));
            var ft = new System.Windows.Media.FormattedText(ka.qu.bo(), System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, tf, 108, new System.Windows.Media.SolidColorBrush(Indigo), 1.0);
            dc.DrawText(ft, new System.Windows.Point(128 - ft.Width / 2, 122 - ft.Height / 2 - 2));
            // Arrow
            var arrow = new System.Windows.Media.StreamGeometry();
            // The three points close into a filled triangle that reaches past the card's
            // lower-right corner.
            using (var ctx = arrow.Open()) { ctx.BeginFigure(new System.Windows.Point(176, 164), true, true); ctx.LineTo(new System.Windows.Point(242, 146), true, true); ctx.LineTo(new System.Windows.Point(206, 232), true, true); }
            dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(Yellow), new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(Indigo), 6) { LineJoin = System.Windows.Media.PenLineJoin.Round }, arrow);
            // A semi-transparent white stroke (alpha 190) laid across the arrow after it is
            // filled, so it shows on top.
            dc.DrawLine(new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(190, 255, 255, 255)), 4) { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round }, new System.Windows.Point(194, 172), new System.Windows.Point(212, 209));
        }

        /// <summary>
        /// At 96 DPI one drawing unit equals one pixel, so callers must scale their drawing to fit
        /// the target size. Height defaults to the width, which gives a square; anything drawn
        /// outside the bitmap is lost.
        /// </summary>
        static byte[] RenderPng(int px, Action<System.Windows.Media.DrawingContext> draw, int? height = null)
        {
            var dv = new System.Windows.Media.DrawingVisual();
            using (var dc = dv.RenderOpen()) { draw(dc); }
            // Pbgra32 keeps an alpha channel, so areas left undrawn stay transparent in the PNG.
            var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(px, height ?? px, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(dv);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }

        /// <summary>Render the icon as a square PNG of px x px.</summary>
        public static byte[] IconPng(int px)
        {
            return RenderPng(px, dc =>
            {
                // Maps the 256-unit design onto px pixels; for px = 16 the scale is 0.0625, so the
                // icon's 8-unit margin becomes 0.5 pixel.
                dc.PushTransform(new System.Windows.Media.ScaleTransform(px / 256.0, px / 256.0));
                DrawIcon(dc);
                dc.Pop();
            });
        }

        /// <summary>Horizontal logo PNG, 1400px wide x 420px tall.</summary>
        public static byte[] LogoPng()
        {
            // A 1400 by 420 canvas; the scaled icon takes about the left 400 pixels, and the text
            // starts at x = 460.
            return RenderPng(1400, dc =>
            {
                // scale the 256 design into a 400px square
                dc.PushTransform(new System.Windows.Media.ScaleTransform(400.0 / 256.0, 400.0 / 256.0));
                DrawIcon(dc);
                dc.Pop();
                var title = new System.Windows.Media.FormattedText(ka.qu.FM(), System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(new System.Windows.Media.FontFamily(ka.qu.C()), System.Windows.FontStyles.Normal, System.Windows.FontWeights.SemiBold, System.Windows.FontStretches.Normal), 118, new System.Windows.Media.SolidColorBrush(Indigo), 1.0);
                dc.DrawText(title, new System.Windows.Point(460, 82));
                var sub = new System.Windows.Media.FormattedText(ka.qu.hV(), System.Globalization.CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(ka.qu.C()), 52, new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(90, 107, 128)), 1.0);
                dc.DrawText(sub, new System.Windows.Point(466, 232));
                // A short 150-by-8 bar placed under the subtitle.
                dc.DrawRectangle(new System.Windows.Media.SolidColorBrush(Yellow), null, new System.Windows.Rect(466, 332, 150, 8));
            }, 420);
        }

        /// <summary>Write a multi-size ICO file at path.</summary>
        public static void WriteIco(string path)
        {
            // Every entry must have a matching PNG at the same index; the header count and the
            // offsets come from this array.
            int[] sizes = { 16, 24, 32, 48, 64, 128, 256 };
            // ToList renders every image before the file is created, so a rendering failure leaves
            // no half-written file.
            var pngs = sizes.Select(IconPng).ToList();
            using var fs = File.Create(path);
            using var bw = new BinaryWriter(fs);
            // The icon-file header is reserved 0, type 1 (icon), then the image count, written
            // little-endian by BinaryWriter.
            bw.Write((short)0); bw.Write((short)1); bw.Write((short)sizes.Length);
            // Image data starts after the 6-byte header and one 16-byte entry per size; for 7
            // sizes that is 6 + 112 = 118.
            int offset = 6 + 16 * sizes.Length;
            for (int i = 0; i < sizes.Length; i++)
            {
                int s = sizes[i];
                // A width or height byte of 0 means 256 in the icon format, since 256 does not fit
                // in a byte.
                bw.Write(s >= 256 ? (byte)0 : (byte)s);
                bw.Write(s >= 256 ? (byte)0 : (byte)s);
                // Palette count 0, reserved 0, one colour plane, and 32 bits per pixel.
                bw.Write((byte)0); bw.Write((byte)0); bw.Write((short)1); bw.Write((short)32);
                bw.Write(pngs[i].Length);
                bw.Write(offset);
                // Each offset is the previous one plus the previous PNG's length, which matches
                // the back-to-back writes below.
                offset += pngs[i].Length;
            }
            foreach (var p in pngs) bw.Write(p);
        }

        /// <summary>Write all brand assets into `dir`.</summary>
        public static void MakeAssets(string dir)
        {
            // This does nothing if the folder already exists; the writes below replace any files
            // of the same name.
            Directory.CreateDirectory(dir);
            WriteIco(Path.Combine(dir, ka.qu.bP()));
            File.WriteAllBytes(Path.Combine(dir, ka.qu.bp()), IconPng(256));
            File.WriteAllBytes(Path.Combine(dir, ka.qu.bQ()), IconPng(1024));
            File.WriteAllBytes(Path.Combine(dir, ka.qu.bq()), LogoPng());
        }
    }
}
