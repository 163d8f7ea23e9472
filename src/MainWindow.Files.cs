/*
 * The File menu of the main window: project files through ProjectIO, PLT and SVG imports through
 * Importers as new layers, and exports through CutPlanner, either whole, one file per visible layer
 * (AppSettings.PerLayerFiles, 8.3 names with AppSettings.Name83) or as PDF tiles of the page size.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace SimpleSignman;

public partial class MainWindow
{
    const string ProjectFilter = "Signman project|*.sml";
    const string ExportFilter = "HPGL|*.plt|GP-GL|*.gpgl|DXF|*.dxf|SVG|*.svg|PDF|*.pdf|EPS|*.eps";

    void AddFileCommands(MenuItem file)
    {
        foreach (var item in new Control[] {
            Entry("_New", () => { if (SavedOrDiscarded()) OpenDoc(new Doc(), null); }),
            Entry("_Open…", OpenProject),
            Entry("_Save", () => Save()),
            Entry("Save _as…", () => SaveAs()),
            new Separator(),
            Entry("Import P_LT…", () => Import("HPGL|*.plt;*.hpgl", p => (Importers.ImportPlt(p, settings.UnitsPerMm, out var w, out var h), w, h))),
            Entry("Import S_VG…", () => Import("SVG|*.svg", p => (Importers.ImportSvg(p, out var w, out var h), w, h))),
            Entry("_Export…", Export),
            Entry("Export _tiles…", ExportTiles) }) file.Items.Add(item);
    }

    /// <summary>True when there is no unsaved work, or it was saved, or the user lets it go.</summary>
    bool SavedOrDiscarded() => !HasUnsavedWork || MessageBox.Show(this, "Save the changes first?", "Signman",
        MessageBoxButton.YesNoCancel, MessageBoxImage.Question) switch { MessageBoxResult.Yes => Save(), MessageBoxResult.No => true, _ => false };

    void ShowProblem(string message) => MessageBox.Show(this, message, "Signman", MessageBoxButton.OK, MessageBoxImage.Warning);

    void OpenProject()
    {
        if (!SavedOrDiscarded()) return;
        var d = new OpenFileDialog { Filter = ProjectFilter };
        if (d.ShowDialog(this) != true) return;
        try { OpenDoc(ProjectIO.Load(d.FileName), d.FileName); }
        catch (Exception ex) { ShowProblem(ex.Message); }
    }

    /// <summary>Saves to the current file, or asks for one; false when cancelled or failed.</summary>
    bool Save() => file == null ? SaveAs() : WriteProject(file);

    bool SaveAs()
    {
        var d = new SaveFileDialog { Filter = ProjectFilter, FileName = file == null ? "" : Path.GetFileName(file) };
        return d.ShowDialog(this) == true && WriteProject(d.FileName);
    }

    bool WriteProject(string path)
    {
        try { ProjectIO.Save(canvas.Doc, path); }
        catch (Exception ex) { ShowProblem(ex.Message); return false; }
        file = path;
        HasUnsavedWork = false;
        UpdateTitle();
        return true;
    }

    /// <summary>Adds the file's layers to the document and grows the page to their size where it is smaller.</summary>
    void Import(string filter, Func<string, (List<Layer> Layers, double W, double H)> read)
    {
        var d = new OpenFileDialog { Filter = filter };
        if (d.ShowDialog(this) != true) return;
        List<Layer> layers; double w, h;
        try { (layers, w, h) = read(d.FileName); }
        catch (Exception ex) { ShowProblem(ex.Message); return; }
        BeginChange();
        var doc = canvas.Doc;
        doc.Layers.AddRange(layers);
        doc.Width = Math.Max(doc.Width, w);
        doc.Height = Math.Max(doc.Height, h);
        AfterChange();
    }

    void Export()
    {
        var d = new SaveFileDialog { Filter = ExportFilter, FileName = Path.GetFileNameWithoutExtension(file ?? "design") };
        if (d.ShowDialog(this) != true) return;
        var doc = canvas.Doc;
        var o = Options();
        try
        {
            if (!settings.PerLayerFiles) { WriteExport(d.FilterIndex, doc, d.FileName, o); return; }
            var dir = Path.GetDirectoryName(d.FileName)!;
            var stem = Path.GetFileNameWithoutExtension(d.FileName);
            var ext = Path.GetExtension(d.FileName);
            if (settings.Name83 && ext.Length > 4) ext = ext[..4];
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The cutter formats write each layer from the whole design's plan narrowed to that layer,
            // so every layer file keeps the whole job's origin; a layer the plan does not hold gets none.
            bool cutter = d.FilterIndex <= 2;
            var plan = CutPlanner.Plan(doc, o);
            foreach (var layer in doc.Layers.Where(l => l.Visible))
            {
                var piece = plan.Where(e => e.L == layer).ToList();
                if (cutter && piece.Count == 0) continue;
                var one = new Doc { Width = doc.Width, Height = doc.Height };
                one.Layers.Add(layer);
                WriteExport(d.FilterIndex, cutter ? doc : one, Path.Combine(dir, LayerFileName(stem, layer.Name, used) + ext), o, piece);
            }
        }
        catch (Exception ex) { ShowProblem(ex.Message); }
    }

    /// <summary>
    /// A unique file name for one layer: with Name83 the layer name's ASCII letters and digits cut to
    /// eight characters (a clash ends in ~2, ~3…), otherwise the chosen name, a dash and the layer name.
    /// </summary>
    string LayerFileName(string stem, string layer, HashSet<string> used)
    {
        var name = settings.Name83 ? new string(layer.Where(char.IsAsciiLetterOrDigit).ToArray())
            : stem + "-" + string.Concat(layer.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));
        if (name.Length == 0) name = "LAYER";
        int max = settings.Name83 ? 8 : int.MaxValue;
        for (int k = 1; ; k++)
        {
            var tail = k == 1 ? "" : "~" + k;
            var n = name[..Math.Min(name.Length, max - tail.Length)] + tail;
            if (used.Add(n)) return n;
        }
    }

    /// <summary>Writes one export of the file type picked in the dialog (its 1-based filter index).</summary>
    static void WriteExport(int type, Doc doc, string path, ExportOptions o, List<(Layer L, List<Contour> C)>? plan = null)
    {
        // The cutter formats take the same plan as cutting (or the given part of it) plus any weed boxes.
        List<(Layer L, List<Contour> C)> Plan() => CutPlanner.AddWeedBoxes(plan ?? CutPlanner.Plan(doc, o), o);
        if (type == 5) { File.WriteAllBytes(path, CutPlanner.Pdf(doc, o)); return; }
        File.WriteAllText(path, type switch
        {
            1 => CutPlanner.Hpgl(doc, Plan(), o),
            2 => CutPlanner.Gpgl(doc, Plan(), o),
            3 => CutPlanner.Dxf(doc, o),
            4 => CutPlanner.Svg(doc, o),
            _ => CutPlanner.Eps(doc, o),
        }, type == 2 ? Encoding.Latin1 : new UTF8Encoding(false));
    }

    /// <summary>The design cut into pages of AppSettings.PageW × PageH overlapping by 10 mm, one PDF a tile.</summary>
    void ExportTiles()
    {
        var d = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = Path.GetFileNameWithoutExtension(file ?? "tile") };
        if (d.ShowDialog(this) != true) return;
        var dir = Path.GetDirectoryName(d.FileName)!;
        var stem = Path.GetFileNameWithoutExtension(d.FileName);
        var o = Options();
        try
        {
            foreach (var (row, col, tile) in CutPlanner.Tile(canvas.Doc, settings.PageW, settings.PageH, 10))
                File.WriteAllBytes(Path.Combine(dir, $"{stem}-r{row}c{col}.pdf"), CutPlanner.Pdf(tile, o));
        }
        catch (Exception ex) { ShowProblem(ex.Message); }
    }
}
