/*
 * Turns picture files into a row-major byte buffer of four bytes per pixel (blue, green, red,
 * alpha), then edits or analyses that buffer. Load and FromBitmap shrink the picture and convert
 * its format. The two background removers copy the buffer and flood its alpha to zero from the
 * border or from a clicked point. The mask and quantising methods return one flag per pixel and
 * treat alpha below 128 as empty. Colour matching throughout compares squared RGB distance against
 * Limit(tol).
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SimpleSignman;

public static class ImageOps
{
    public static SourceImage Load(string path, int maxSide = 1800)
    {
        // OnLoad decodes the whole file at once; only the first frame is used, so a multi-frame
        // file yields just its first image.
        var frame = BitmapDecoder.Create(new System.Uri(path), BitmapCreateOptions.PreservePixelFormat,
                                         BitmapCacheOption.OnLoad).Frames[0];
        return FromBitmap(frame, maxSide);
    }

    public static SourceImage FromBitmap(BitmapSource src, int maxSide = 1800)
    {
        BitmapSource s = src;
        int max = System.Math.Max(s.PixelWidth, s.PixelHeight);
        // Pictures are only ever shrunk, never enlarged. For example, 3600x2400 with maxSide 1800
        // gives scale 0.5 and so 1800x1200.
        if (max > maxSide)
        {
            double scale = (double)maxSide / max;
            s = new TransformedBitmap(s, new ScaleTransform(scale, scale));
        }
        // Converting to Bgra32 fixes the byte order that all other methods index. With a stride of
        // w*4 the rows are packed with no padding.
        var conv = new FormatConvertedBitmap(s, PixelFormats.Bgra32, null, 0);
        int w = conv.PixelWidth, h = conv.PixelHeight;
        byte[] px = new byte[w * h * 4];
        conv.CopyPixels(px, w * 4, 0);
        return new SourceImage { W = w, H = h, Bgra = px };
    }

    public static BitmapSource ToBitmap(SourceImage s)
    {
        // The stride must match the packed buffer. Freezing makes the bitmap read-only so WPF can
        // share it across threads.
        var bmp = BitmapSource.Create(s.W, s.H, 96, 96, PixelFormats.Bgra32, null, s.Bgra, s.W * 4);
        bmp.Freeze();
        return bmp;
    }

    /// <summary>
    /// Squared Euclidean RGB distance; i is the byte offset of a pixel, whose bytes are stored blue
    /// first.
    /// </summary>
    private static int Dist2(byte[] px, int i, int r, int g, int b)
    {
        int db = px[i] - b, dg = px[i + 1] - g, dr = px[i + 2] - r;
        return dr * dr + dg * dg + db * db;
    }

    /// <summary>
    /// Compares against squared distances, so a pixel matches when its RGB distance is at most
    /// 3·tol; tol 10 gives 900, a distance of 30.
    /// </summary>
    private static int Limit(int tol) => (tol * 3) * (tol * 3);

    /// <summary>Background as the dominant colour bucket of the border
    /// frame; flood that out, then sweep the near-background fringe away.</summary>
    public static SourceImage RemoveBackgroundAuto(SourceImage s, int tol)
    {
        // Border pixels are grouped into a 12-bit key from the top four bits of each channel. The
        // bucket keeps real channel sums so its average is an exact colour; corners are sampled
        // twice.
        int w = s.W, h = s.H;
        var border = new Dictionary<int, (int count, long r, long g, long b)>();
        void Sample(int x, int y)
        {
            int i = (y * w + x) * 4;
            if (s.Bgra[i + 3] < 128) return;          // already transparent: not background
            int key = ((s.Bgra[i + 2] >> 4) << 8) | ((s.Bgra[i + 1] >> 4) << 4) | (s.Bgra[i] >> 4);
            border.TryGetValue(key, out var v);
            border[key] = (v.count + 1, v.r + s.Bgra[i + 2], v.g + s.Bgra[i + 1], v.b + s.Bgra[i]);
        }
        for (int x = 0; x < w; x++) { Sample(x, 0); Sample(x, h - 1); }
        for (int y = 0; y < h; y++) { Sample(0, y); Sample(w - 1, y); }

        // The buffer is cloned so the caller's image keeps its pixels.
        var outS = s.Copy(); outS.Bgra = (byte[])s.Bgra.Clone();
        // A border with no opaque pixel gives no background colour, so the copy is returned
        // unchanged.
        if (border.Count == 0) return outS;
        var dom = border.OrderByDescending(k => k.Value.count).First().Value;
        // The background colour is the mean of the most populated border bucket, not the bucket's
        // coarse key.
        int cr = (int)(dom.r / dom.count), cg = (int)(dom.g / dom.count), cb = (int)(dom.b / dom.count);

        var seeds = new List<(int, int)>();
        // Every border pixel is a seed, but Flood only spreads from those near the background
        // colour or already transparent.
        for (int x = 0; x < w; x++) { seeds.Add((x, 0)); seeds.Add((x, h - 1)); }
        for (int y = 0; y < h; y++) { seeds.Add((0, y)); seeds.Add((w - 1, y)); }
        Flood(outS.Bgra, w, h, seeds, cr, cg, cb, tol);

        // Clear visible pixels next to transparency whose colour is still close to the background.
        int lim2 = Limit(tol) * 2;
        // Kills are applied only after a full scan, so each pass peels just one pixel layer
        // touching transparency. Two passes clear at most two layers, using twice Limit, that is
        // distance up to about 4.24·tol.
        for (int pass = 0; pass < 2; pass++)
        {
            var kill = new List<int>();
            // Skipping the outer rows and columns keeps the four neighbour offsets inside the
            // buffer; border pixels are left to the flood.
            for (int y = 1; y < h - 1; y++)
                for (int x = 1; x < w - 1; x++)
                {
                    int i = (y * w + x) * 4;
                    if (outS.Bgra[i + 3] == 0) continue;
                    bool fringe = outS.Bgra[i - 4 + 3] == 0 || outS.Bgra[i + 4 + 3] == 0
                                || outS.Bgra[i - w * 4 + 3] == 0 || outS.Bgra[i + w * 4 + 3] == 0;
                    if (fringe && Dist2(outS.Bgra, i, cr, cg, cb) <= lim2) kill.Add(i);
                }
            foreach (var i in kill) outS.Bgra[i + 3] = 0;
        }
        return outS;
    }

    /// <summary>
    /// The clicked pixel's own colour is the reference. An out-of-range click returns an unchanged
    /// copy.
    /// </summary>
    public static SourceImage FloodTransparent(SourceImage s, int x, int y, int tol)
    {
        var outS = s.Copy(); outS.Bgra = (byte[])s.Bgra.Clone();
        if (x < 0 || y < 0 || x >= s.W || y >= s.H) return outS;
        int i0 = (y * s.W + x) * 4;
        Flood(outS.Bgra, s.W, s.H, new List<(int, int)> { (x, y) },
              outS.Bgra[i0 + 2], outS.Bgra[i0 + 1], outS.Bgra[i0], tol);
        return outS;
    }

    /// <summary>
    /// Uses an explicit stack instead of recursion, so large regions cannot overflow the call
    /// stack. Pixels are marked seen when pushed, so each is visited once. Every test uses the
    /// fixed reference colour rather than the neighbour's, so a gradual gradient cannot creep on
    /// indefinitely.
    /// </summary>
    private static void Flood(byte[] px, int w, int h, List<(int x, int y)> seeds,
                              int sr, int sg, int sb, int tol)
    {
        int lim = Limit(tol);
        var seen = new bool[w * h];
        var stack = new Stack<int>();
        foreach (var (x, y) in seeds)
        {
            int i = y * w + x;
            if (!seen[i]) { seen[i] = true; stack.Push(i); }
        }
        while (stack.Count > 0)
        {
            int i = stack.Pop();
            int p = i * 4;
            // Already transparent pixels pass too, letting the flood cross existing holes to reach
            // background beyond them.
            if (px[p + 3] == 0 || Dist2(px, p, sr, sg, sb) <= lim)
            {
                px[p + 3] = 0;
                // x and y are recovered from the pixel index only to bound the four neighbours.
                int x = i % w, y = i / w;
                if (x > 0 && !seen[i - 1]) { seen[i - 1] = true; stack.Push(i - 1); }
                if (x < w - 1 && !seen[i + 1]) { seen[i + 1] = true; stack.Push(i + 1); }
                if (y > 0 && !seen[i - w]) { seen[i - w] = true; stack.Push(i - w); }
                if (y < h - 1 && !seen[i + w]) { seen[i + w] = true; stack.Push(i + w); }
            }
        }
    }

    /// <summary>Boolean ink map: dark pixels under <paramref name="threshold"/>.</summary>
    public static bool[] MaskThreshold(SourceImage s, int threshold)
    {
        var m = new bool[s.W * s.H];
        for (int i = 0; i < m.Length; i++)
        {
            int p = i * 4;
            // Mostly transparent pixels are never ink.
            if (s.Bgra[p + 3] < 128) continue;
            // Uses the 0.299/0.587/0.114 luma weights. Luma tops out at 255, so a threshold of 0
            // marks nothing and 256 marks every opaque pixel.
            double lum = 0.299 * s.Bgra[p + 2] + 0.587 * s.Bgra[p + 1] + 0.114 * s.Bgra[p];
            m[i] = lum < threshold;
        }
        return m;
    }

    /// <summary>Boolean map of pixels matching target colour within tolerance.</summary>
    public static bool[] MaskColor(SourceImage s, Color c, int tol)
    {
        int lim = Limit(tol);
        var m = new bool[s.W * s.H];
        for (int i = 0; i < m.Length; i++)
        {
            int p = i * 4;
            if (s.Bgra[p + 3] < 128) continue;
            // Only the target's RGB is compared; its alpha is ignored.
            m[i] = Dist2(s.Bgra, p, c.R, c.G, c.B) <= lim;
        }
        return m;
    }

    /// <summary>
    /// There is no bounds check, so x and y must lie inside the image.
    /// </summary>
    public static Color PixelAt(SourceImage s, int x, int y)
    {
        int p = (y * s.W + x) * 4;
        return Color.FromRgb(s.Bgra[p + 2], s.Bgra[p + 1], s.Bgra[p]);
    }

    /// <summary>
    /// Uses the same 128 alpha cutoff as the masks.
    /// </summary>
    public static bool IsOpaque(SourceImage s, int x, int y) => s.Bgra[(y * s.W + x) * 4 + 3] >= 128;

    /// <summary>Colour quantisation via k-means, its centres chosen farthest-first
    /// among colours of well-populated buckets. Returns the dominant colours, by
    /// pixel coverage. When <paramref name="ignoreBackground"/> is set, the colour
    /// owning most of the border frame (the usual cut-out halo) is left out: it is
    /// background, not the design.</summary>
    public static List<(Color color, bool[] mask)> Quantize(SourceImage s, int k, bool ignoreBackground)
    {
        int n = s.W * s.H;
        // Subsample for speed on large images.
        var samples = new List<(int r, int g, int b)>();
        // Samples about 30,000 pixels. For example, 1,200,000 pixels gives step 40; images of up
        // to 30,000 pixels use every pixel.
        int step = System.Math.Max(1, n / 30000);
        for (int i = 0; i < n; i += step)
        {
            int p = i * 4;
            if (s.Bgra[p + 3] < 128) continue;
            samples.Add((s.Bgra[p + 2], s.Bgra[p + 1], s.Bgra[p]));
        }
        var result = new List<(Color, bool[])>();
        if (samples.Count == 0) return result;
        // Clamping k keeps it no larger than the number of samples the centres are drawn from.
        k = System.Math.Min(k, samples.Count);

        // Popularity of coarse 4-bit buckets.
        var buckets = new Dictionary<int, int>();
        foreach (var sm in samples)
        {
            int key = Key(sm);
            // Uses the same 12-bit bucket key as the border sampling.
            buckets[key] = buckets.GetValueOrDefault(key) + 1;
        }
        // Only buckets of real size may seed a centre; a colour spread as
        // speckle would otherwise claim a layer of a few pixels.
        var seeds = new List<int>();
        for (int i = 0; i < samples.Count; i++)
            if (buckets[Key(samples[i])] >= samples.Count * 0.01) seeds.Add(i);
        // If no bucket is large enough, every sample may seed a centre.
        if (seeds.Count == 0) seeds = Enumerable.Range(0, samples.Count).ToList();
        var cen = new double[k][];
        var first = samples[seeds[0]];
        cen[0] = new[] { (double)first.r, first.g, first.b };
        // Each new centre is the seed sample whose squared distance to its nearest existing centre
        // is largest. When all seeds coincide, dmin 0 still beats -1, so duplicate centres can
        // occur.
        for (int q = 1; q < k; q++)                                  // farthest-first
        {
            double best = -1; int bestIdx = seeds[0];
            foreach (int i in seeds)
            {
                double dmin = double.MaxValue;
                for (int j = 0; j < q; j++)
                {
                    double dr = samples[i].r - cen[j][0], dg = samples[i].g - cen[j][1], db = samples[i].b - cen[j][2];
                    dmin = System.Math.Min(dmin, dr * dr + dg * dg + db * db);
                }
                if (dmin > best) { best = dmin; bestIdx = i; }
            }
            cen[q] = new[] { (double)samples[bestIdx].r, samples[bestIdx].g, samples[bestIdx].b };
        }

        // Runs a fixed 8 rounds of assign-and-average. Slot 3 counts members, and a cluster left
        // empty keeps its previous centre.
        for (int iter = 0; iter < 8; iter++)                         // k-means
        {
            var sum = new double[k][];
            for (int i = 0; i < k; i++) sum[i] = new double[4];
            foreach (var sm in samples)
            {
                int c = Nearest(cen, sm.r, sm.g, sm.b);
                sum[c][0] += sm.r; sum[c][1] += sm.g; sum[c][2] += sm.b; sum[c][3]++;
            }
            for (int i = 0; i < k; i++)
                if (sum[i][3] > 0)
                    cen[i] = new[] { sum[i][0] / sum[i][3], sum[i][1] / sum[i][3], sum[i][2] / sum[i][3] };
        }

        // Masks and counts cover every pixel at full resolution, not just the samples.
        var masks = new bool[k][];
        var counts = new int[k];
        for (int i = 0; i < k; i++) masks[i] = new bool[n];
        for (int i = 0; i < n; i++)
        {
            int p = i * 4;
            if (s.Bgra[p + 3] < 128) continue;
            int c = Nearest(cen, s.Bgra[p + 2], s.Bgra[p + 1], s.Bgra[p]);
            masks[c][i] = true; counts[c]++;
        }

        // The cut-out background: the colour covering most of the frame.
        int bg = -1;
        if (ignoreBackground)
        {
            // The background is the cluster nearest to most opaque border pixels. A fully
            // transparent border leaves bg at -1.
            var border = new int[k];
            void Vote(int x, int y)
            {
                int p = (y * s.W + x) * 4;
                if (s.Bgra[p + 3] < 128) return;
                border[Nearest(cen, s.Bgra[p + 2], s.Bgra[p + 1], s.Bgra[p])]++;
            }
            for (int x = 0; x < s.W; x++) { Vote(x, 0); Vote(x, s.H - 1); }
            for (int y = 0; y < s.H; y++) { Vote(0, y); Vote(s.W - 1, y); }
            int best = 0;
            for (int i = 1; i < k; i++) if (border[i] > border[best]) best = i;
            if (border[best] > 0) bg = best;
        }

        // Layers are ordered by coverage. Clusters under 0.2% of all pixels are dropped, for
        // example 4320 of 2,160,000, transparent pixels included, so fewer than k layers may
        // return.
        foreach (int c in Enumerable.Range(0, k).OrderByDescending(i => counts[i]))
        {
            if (c == bg || counts[c] < n * 0.002) continue;
            // The byte casts truncate the averaged channels.
            var col = Color.FromRgb((byte)cen[c][0], (byte)cen[c][1], (byte)cen[c][2]);
            result.Add((col, masks[c]));
        }
        return result;
    }

    /// <summary>
    /// Ties go to the lower index, because only a strictly smaller distance replaces the best.
    /// </summary>
    private static int Nearest(double[][] cen, int r, int g, int b)
    {
        int best = 0; double bd = double.MaxValue;
        for (int i = 0; i < cen.Length; i++)
        {
            double dr = r - cen[i][0], dg = g - cen[i][1], db = b - cen[i][2];
            double d = dr * dr + dg * dg + db * db;
            if (d < bd) { bd = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Packs the top four bits of each channel; (200,100,50) gives (12&lt;&lt;8)|(6&lt;&lt;4)|3 =
    /// 3171.
    /// </summary>
    internal static int Key((int r, int g, int b) s)
        => ((s.r >> 4) << 8) | ((s.g >> 4) << 4) | (s.b >> 4);
}
