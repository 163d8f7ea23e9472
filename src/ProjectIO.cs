/*
 * Converts a document to and from a JSON project file through plain transfer classes, and keeps
 * per-user settings in a JSON file under the roaming application-data folder. Save copies each
 * layer, shape and contour into the DTOs, flattening points into number arrays and embedding any
 * background image as base64 PNG with its placement; Load rebuilds the same tree in the same
 * order. Settings loading upgrades older orientation values and falls back to defaults on any
 * error, while saving ignores failures.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using SPoint = System.Windows.Point;
using SRect = System.Windows.Rect;
using System.Windows.Media.Imaging;
using ka;

namespace SimpleSignman;

/// <summary>Serializable document model</summary>
public sealed class ContourDto { public bool Closed { get; set; } public double[] P { get; set; } = Array.Empty<double>(); }
/// <summary>
/// Text fields are set only for text shapes; C keeps the contours in drawing order.
/// </summary>
public sealed class ShapeDto
{
    public string? Group { get; set; }                 // group id
    public string? Text { get; set; }
    public string? Font { get; set; }
    public double Size { get; set; }
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public List<ContourDto> C { get; set; } = new();
}
public sealed class LayerDto
{
    public string Name { get; set; } = qu.k();
    public string Color { get; set; } = qu.Ex();
    public bool Visible { get; set; } = true;
    public bool Cut { get; set; } = true;
    public int Speed { get; set; }
    public int Force { get; set; }
    public int Passes { get; set; } = 1;           // number of passes
    public List<ShapeDto> Shapes { get; set; } = new();
}
public sealed class ProjectDto
{
    /// <summary>
    /// Written as 1 but not read by Load.
    /// </summary>
    public int Version { get; set; } = 1;
    public double Width { get; set; }
    public double Height { get; set; }
    public List<LayerDto> Layers { get; set; } = new();
    public string? ImagePng { get; set; }   // background image (PNG base64)
    public double[]? Place { get; set; }   // x,y,w,h
}

public static class ProjectIO
{
    public static void Save(Doc doc, string path)
    {
        var d = new ProjectDto { Width = doc.Width, Height = doc.Height };
        foreach (var ly in doc.Layers)
        {
            var ld = new LayerDto { Name = ly.Name, Color = Palette.Hex(ly.Color), Visible = ly.Visible, Cut = ly.Cut, Speed = ly.Speed, Force = ly.Force, Passes = ly.Passes };
            foreach (var s in ly.Shapes)
            {
                // An empty group id is stored as null, which Load maps back to an empty id.
                var sd = new ShapeDto { Group = s.Group == Guid.Empty ? null : s.Group.ToString() };
                if (s.Text != null) { sd.Text = s.Text.Text; sd.Font = s.Text.Font; sd.Size = s.Text.Size; sd.Bold = s.Text.Bold; sd.Italic = s.Text.Italic; }
                foreach (var c in s.Contours)
                {
                    var cd = new ContourDto { Closed = c.Closed };
                    // Points become a flat x,y array rounded to four decimals, so (1.23456, 2) is
                    // stored as 1.2346, 2.
                    cd.P = c.Pts.SelectMany(p => new[] { Math.Round(p.X, 4), Math.Round(p.Y, 4) }).ToArray();
                    sd.C.Add(cd);
                }
                ld.Shapes.Add(sd);
            }
            d.Layers.Add(ld);
        }
        if (doc.Image != null)
        {
            // Re-encoding as PNG and embedding it as base64 keeps the project in one file.
            var bmp = ImageOps.ToBitmap(doc.Image);
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
            using var ms = new MemoryStream(); enc.Save(ms);
            d.ImagePng = Convert.ToBase64String(ms.ToArray());
            var p = doc.Image.Place; d.Place = new[] { p.X, p.Y, p.Width, p.Height };
        }
        // Default serializer options keep the declared property names, such as P and C.
        File.WriteAllText(path, JsonSerializer.Serialize(d));
    }

    public static Doc Load(string path)
    {
        // A file holding only the JSON literal null is rejected here; malformed JSON throws from
        // the serializer instead.
        var d = JsonSerializer.Deserialize<ProjectDto>(File.ReadAllText(path)) ?? throw new InvalidDataException(qu.ea());
        var doc = new Doc { Width = d.Width, Height = d.Height };
        foreach (var ld in d.Layers)
        {
            var ly = new Layer { Name = ld.Name, Color = Palette.Parse(ld.Color), Visible = ld.Visible, Cut = ld.Cut, Speed = ld.Speed, Force = ld.Force, Passes = ld.Passes };
            foreach (var sd in ld.Shapes)
            {
                // A Group that is not a valid GUID throws and aborts the load.
                var s = new Shape { Group = sd.Group == null ? Guid.Empty : Guid.Parse(sd.Group) };
                if (sd.Text != null) s.Text = new TextInfo { Text = sd.Text, Font = sd.Font ?? qu.z(), Size = sd.Size, Bold = sd.Bold, Italic = sd.Italic };
                foreach (var cd in sd.C)
                {
                    var c = new Contour { Closed = cd.Closed };
                    // Coordinates are read in pairs, so an odd trailing value is ignored.
                    for (int i = 0; i + 1 < cd.P.Length; i += 2) c.Pts.Add(new SPoint(cd.P[i], cd.P[i + 1]));
                    s.Contours.Add(c);
                }
                ly.Shapes.Add(s);
            }
            doc.Layers.Add(ly);
        }
        // Restored only when both data and placement exist; OnLoad caching reads every pixel
        // before the stream is disposed, and Place must hold at least four values.
        if (d.ImagePng != null && d.Place != null)
        {
            using var ms = new MemoryStream(Convert.FromBase64String(d.ImagePng));
            var dec = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            var src = ImageOps.FromBitmap(dec.Frames[0], 4000);
            src.Place = new SRect(d.Place[0], d.Place[1], d.Place[2], d.Place[3]);
            doc.Image = src;
        }
        return doc;
    }
}

/// <summary>
/// Properties absent from the stored JSON keep their initializer values, so a renamed property
/// falls back to its default.
/// </summary>
public sealed class AppSettings
{
    public string Port { get; set; } = qu.k();
    public int Baud { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public string Parity { get; set; } = qu.cw();
    public string StopBits { get; set; } = qu.eC();
    public string Handshake { get; set; } = qu.cw();
    public bool Name83 { get; set; } = true;
    public double UnitsPerMm { get; set; } = 40;  // HPGL units per mm
    public int Rotate { get; set; } = 270;  // rotation applied on export
    public bool Mirror { get; set; }
    public double VinylWidth { get; set; } = 300; // vinyl width (mm)
    public string UpdateFeed { get; set; } = qu.k();  // update feed URL
    public bool AutoUpdate { get; set; } = true;          // check on launch
    public string BannerPath { get; set; } = qu.k();
    public double WeedMargin { get; set; } = 5;             // weed box margin (mm)
    public double PageW { get; set; } = 420;
    public double PageH { get; set; } = 297;
    public double Overcut { get; set; }
    public double Blade { get; set; }
    public bool PerLayerFiles { get; set; }           // separate file per layer
    public int OrientVersion { get; set; } = 0;
    public bool FlipX { get; set; }                 // horizontal mirror on export
    public bool FlipY { get; set; }                 // vertical mirror on export
    public bool WeedBox { get; set; }               // generate bounding box for weeding
    public bool SharePlotter { get; set; }
    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), qu.eB(), qu.eb());
    public static AppSettings Load()
    {
        try
        {
            var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
            // Settings stored before orientation version 2 get rotation 270 and no flips; the
            // upgrade is written only when Save is next called.
            if (s.OrientVersion < 2)
            {
                s.Rotate = 270; s.FlipX = false; s.FlipY = false;
                s.OrientVersion = 2;
            }
            return s;
        }
        // Settings made fresh by this version are already in the current orientation.
        catch { return new AppSettings { OrientVersion = 2 }; }
    }
    public void Save()
    {
        // Creates the folder first so a first save can succeed; any error is swallowed and not
        // reported.
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, JsonSerializer.Serialize(this)); }
        catch { }
    }
}
