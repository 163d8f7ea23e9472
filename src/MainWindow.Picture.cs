/*
 * The Picture menu of the main window and the canvas's picture tools: import and show the picture,
 * remove its background or erase from a clicked pixel (ImageOps), trace a picked colour, the main
 * colours or the dark parts into new layers (Tracer), and grow or shrink the selection (Raster).
 * Each change is one undo step.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace SimpleSignman;

public partial class MainWindow
{
    /// <summary>Colour tolerance of background removal, magic erase and colour pick.</summary>
    const int PictureTolerance = 30;

    void AddPictureCommands(MenuItem picture)
    {
        void Add(string header, Action run) => picture.Items.Add(Entry(header, run));
        Add("_Import picture…", ImportPicture);
        var show = new MenuItem { Header = "_Show picture", IsCheckable = true };
        show.Click += (_, _) => { canvas.ShowPicture = show.IsChecked; canvas.InvalidateVisual(); };
        picture.SubmenuOpened += (_, _) => show.IsChecked = canvas.ShowPicture;
        picture.Items.Add(show);
        Add("_Remove background", () => ReplacePicture(img => ImageOps.RemoveBackgroundAuto(img, PictureTolerance)));
        Add("Trace _colours…", TraceColours);
        Add("Trace _dark", () => { if (canvas.Doc.Image is { } img) TraceLayers(img, [(Colors.Black, ImageOps.MaskThreshold(img, 128))]); });
        picture.Items.Add(new Separator());
        Add("_Outline…", Outline);
        canvas.MagicRequested += mm =>
        {
            if (PictureCell(mm) is (_, var x, var y)) ReplacePicture(img => ImageOps.FloodTransparent(img, x, y, PictureTolerance));
        };
        canvas.PickRequested += mm =>
        {
            if (PictureCell(mm) is not (var img, var x, var y) || !ImageOps.IsOpaque(img, x, y)) return;
            var colour = ImageOps.PixelAt(img, x, y);
            TraceLayers(img, [(colour, ImageOps.MaskColor(img, colour, PictureTolerance))]);
        };
    }

    /// <summary>The picture and its pixel under a page point, or null off the picture.</summary>
    (SourceImage Img, int X, int Y)? PictureCell(Point mm)
    {
        if (canvas.Doc.Image is not { } img) return null;
        int x = (int)Math.Floor((mm.X - img.Place.X) * img.W / img.Place.Width);
        int y = (int)Math.Floor((mm.Y - img.Place.Y) * img.H / img.Place.Height);
        return x >= 0 && y >= 0 && x < img.W && y < img.H ? (img, x, y) : null;
    }

    /// <summary>Loads a picture and fits it, keeping its proportions, in the middle of the page.</summary>
    void ImportPicture()
    {
        var d = new OpenFileDialog { Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*" };
        if (d.ShowDialog(this) != true) return;
        SourceImage img;
        try { img = ImageOps.Load(d.FileName); }
        catch (Exception ex) { ShowProblem(ex.Message); return; }
        var doc = canvas.Doc;
        double s = Math.Min(doc.Width / img.W, doc.Height / img.H);
        img.Place = new Rect((doc.Width - img.W * s) / 2, (doc.Height - img.H * s) / 2, img.W * s, img.H * s);
        BeginChange();
        doc.Image = img;
        canvas.ShowPicture = true;
        AfterChange();
        canvas.SelectPicture();
    }

    /// <summary>Puts an edited copy of the picture in its place.</summary>
    void ReplacePicture(Func<SourceImage, SourceImage> edit)
    {
        if (canvas.Doc.Image is not { } img) return;
        var edited = edit(img);
        BeginChange();
        canvas.Doc.Image = edited;
        AfterChange();
    }

    void TraceColours()
    {
        if (canvas.Doc.Image is not { } img) return;
        if (!int.TryParse(Ask(this, "Trace colours", "Number of colours:", "4"), out int k) || k < 1) return;
        TraceLayers(img, ImageOps.Quantize(img, k, true));
    }

    /// <summary>Traces each mask into a new layer of its colour, with pixels mapped onto the picture's place in mm.</summary>
    void TraceLayers(SourceImage img, IEnumerable<(Color Colour, bool[] Mask)> masks)
    {
        Point Map(Point p) => new(img.Place.X + p.X * img.Place.Width / img.W, img.Place.Y + p.Y * img.Place.Height / img.H);
        var layers = masks.Select(m => new Layer { Name = Palette.Name(m.Colour), Color = m.Colour,
            Shapes = Tracer.MaskToShapes(m.Mask, img.W, img.H, Map, 0.8, 30.0, false, 2, true) })
            .Where(l => l.Shapes.Count > 0).ToList();
        if (layers.Count == 0) return;
        BeginChange();
        canvas.Doc.Layers.AddRange(layers);
        AfterChange();
    }

    /// <summary>Grows (or, negative, shrinks) the selected closed shapes by the typed millimetres into new shapes on the active layer.</summary>
    void Outline()
    {
        var selected = canvas.Selection.ToList();
        if (selected.Count == 0) { ShowProblem("Select the shapes to outline first."); return; }
        if (!double.TryParse(Ask(this, "Outline", "Grow by mm (negative shrinks):", "2"), out double mm) || mm == 0) return;
        var made = Raster.Process(selected, mm, false);
        if (made.Count == 0) return;
        BeginChange();
        canvas.Doc.Layers[Math.Clamp(ActiveLayer, 0, canvas.Doc.Layers.Count - 1)].Shapes.AddRange(made);
        canvas.SetSelection(made);
        AfterChange();
    }
}
