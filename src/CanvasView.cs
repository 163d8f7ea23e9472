/*
 * Turns a millimetre-based document into a drawing on one WPF element and turns mouse input into
 * selection, moving, scaling, erasing and drawing. Screen and page coordinates are linked by
 * screen = mm * zoom + pan, which ToMm and ToScreen convert both ways. Mouse down picks a Drag
 * mode and captures the mouse, mouse move updates that mode, and mouse up commits it and releases
 * capture. Every edit is bracketed by BeforeChange, which fires once before the first mutation,
 * and Changed, which fires after it. OnRender draws page content under a zoom and pan transform,
 * then draws handles and rulers in plain screen pixels.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SimpleSignman;

/// <summary>
/// Draws everything itself in OnRender and has no child elements, so each state change must call
/// InvalidateVisual to become visible.
/// </summary>
public sealed class CanvasView : FrameworkElement
{
    /// <summary>
    /// An auto-property, so assigning it neither redraws nor resets Selection or the view; call
    /// Refresh or FitToPage afterwards.
    /// </summary>
    public Doc Doc { get; set; } = new();
    /// <summary>
    /// The index into Doc.Layers that receives new shapes; CommitDraw clamps it into range, and a
    /// drop on a layer tab after a move sets it.
    /// </summary>
    public int ActiveLayer;
    /// <summary>
    /// When this is 0 or more, the other visible layers are drawn as ghost outlines and
    /// HitOtherLayer can still pick shapes from them.
    /// </summary>
    public int ViewLayer = -1;            // -1 = all, else only this layer is editable
    /// <summary>
    /// Can span several layers. The picture paths clear it when they set PictureSelected, so the
    /// two kinds of selection do not mix there.
    /// </summary>
    public readonly HashSet<Shape> Selection = new();
    public Tool Tool = Tool.Select;
    /// <summary>
    /// The eraser diameter in millimetres; it is used as a pen width under the page transform, and
    /// half of it is the hit radius.
    /// </summary>
    public double EraserSize = 6;
    public bool ShowPicture = true;
    /// <summary>
    /// When set and the picture is shown, ActiveBox uses the picture's Place, and only corner
    /// handles are offered.
    /// </summary>
    public bool PictureSelected;
    /// <summary>
    /// Copied from PictureSelected when a drag starts, so the move and scale code target the
    /// picture or the shapes consistently for the whole drag.
    /// </summary>
    private bool picDrag;                 // dragging moves the picture, not the shapes
    /// <summary>
    /// Queried on mouse up after a real move; an index inside Doc.Layers moves the selection to
    /// that layer, and anything else leaves it where it is.
    /// </summary>
    public Func<int>? LayerTabUnderMouse;

    /// <summary>
    /// Fires before shapes or the picture are mutated so a listener can take an undo snapshot; in
    /// drags it fires on the first real movement only.
    /// </summary>
    public event Action? BeforeChange;
    public event Action? Changed;                  // vector content changed (undoable)
    public event Action? SelectionChanged;
    public event Action? DragMoved;                // mid-drag, live preview only
    public event Action? DragEnded;
    public event Action<Point>? TextRequested;
    public event Action<Point>? PickRequested;
    public event Action<Point>? MagicRequested;
    public event Action<Shape>? EditTextRequested;
    public event Action<int>? LayerSwitchRequested;
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Only ZoomAt clamps this, to the range 0.05 to 200; FitToPage sets it without a clamp.
    /// </summary>
    private double zoom = 2.0;            // screen px per mm
    /// <summary>
    /// The screen position, in pixels, of the page origin at 0,0 mm.
    /// </summary>
    private Vector pan = new(40, 40);
    /// <summary>
    /// The thickness, in screen pixels, of both rulers; left clicks inside them are ignored.
    /// </summary>
    private const double RulerSize = 22;

    private enum Drag { None, Pan, Move, Scale, Marquee, Erase, Draw }
    private Drag drag = Drag.None;
    /// <summary>
    /// The index of the grabbed handle, in HandlePoints order from 0 to 7.
    /// </summary>
    private int handle = -1;
    /// <summary>
    /// lastScreen and lastMm hold the previous pointer position for incremental deltas, startMm
    /// holds the press point, and hoverMm places the eraser preview.
    /// </summary>
    private Point lastScreen, lastMm, startMm, hoverMm;
    /// <summary>
    /// Becomes true once a move or scale drag really starts; it gates the single BeforeChange and
    /// the Changed on release.
    /// </summary>
    private bool moved;
    private bool hover;
    /// <summary>
    /// startBounds is the box at press time and stays fixed as the reference for anchored edges and
    /// aspect ratio; curBounds is the box after the last step, so each step applies only an
    /// incremental transform.
    /// </summary>
    private Rect startBounds, curBounds;
    /// <summary>
    /// True while the marquee is dragged leftwards of its start, which selects shapes that merely
    /// touch it instead of only enclosed ones.
    /// </summary>
    private bool marqueeCrossing;
    /// <summary>
    /// The current far corner of the draw or marquee rectangle, or the end of a line; Shift can
    /// square it.
    /// </summary>
    private Point drawEnd;
    /// <summary>
    /// Eraser path points in millimetres, collected during the drag and consumed by CommitErase.
    /// </summary>
    private readonly List<Point> eraseStroke = new();

    /// <summary>
    /// Compared by reference with img.Bgra, so assigning a new pixel array triggers a rebuild and
    /// editing the old array in place does not.
    /// </summary>
    private byte[]? bmpKey;
    private BitmapSource? bmp;

    private static readonly Brush PageBrush = Brushes.White;
    private static readonly Brush CanvasBg = new SolidColorBrush(Color.FromRgb(201, 209, 219));
    private static readonly Brush Checker = MakeChecker();
    /// <summary>
    /// Candidate major ruler spacings in millimetres, from fine to coarse.
    /// </summary>
    private static readonly double[] RulerSteps = { 1, 5, 10, 50, 100, 500, 1000, 5000 };

    /// <summary>
    /// Focusable lets Focus() on mouse down take keyboard input, and ClipToBounds keeps panned
    /// content from painting outside the element.
    /// </summary>
    public CanvasView()
    {
        Focusable = true;
        ClipToBounds = true;
        Cursor = Cursors.Arrow;
    }

    /// <summary>
    /// Tiles an 8x8 viewbox, with two grey 4x4 squares on white, into a 4x4 viewport. It is drawn
    /// under the page transform, so each tile is 4 mm. Freezing it lets the shared static brush be
    /// used safely.
    /// </summary>
    private static Brush MakeChecker()
    {
        var g = new DrawingGroup();
        g.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 8, 8))));
        g.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(221, 221, 221)), null, new RectangleGeometry(new Rect(0, 0, 4, 4))));
        g.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(221, 221, 221)), null, new RectangleGeometry(new Rect(4, 4, 4, 4))));
        var b = new DrawingBrush(g) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 4, 4), ViewportUnits = BrushMappingMode.Absolute, Viewbox = new Rect(0, 0, 8, 8), ViewboxUnits = BrushMappingMode.Absolute };
        b.Freeze();
        return b;
    }

    public double Zoom => zoom;
    /// <summary>
    /// For example, with zoom 2 and pan 40,40 the screen point 140,60 maps to 50,10 mm; ToScreen is
    /// the exact inverse.
    /// </summary>
    private Point ToMm(Point s) => new((s.X - pan.X) / zoom, (s.Y - pan.Y) / zoom);
    private Point ToScreen(Point m) => new(m.X * zoom + pan.X, m.Y * zoom + pan.Y);

    /// <summary>
    /// Use this after changing the document from outside: it invalidates all of the document's
    /// cached state through Doc.InvalidateAll and then redraws.
    /// </summary>
    public void Refresh()
    {
        Doc.InvalidateAll();
        InvalidateVisual();
    }

    /// <summary>
    /// Fits the page into the area beside the rulers with a 25 px margin on each side and centres
    /// it. For example, an 822x622 element gives w=800 and h=600, and a 300x200 page then gives
    /// zoom min(750/300, 550/200) = 2.5 and pan 47,72.
    /// </summary>
    public void FitToPage()
    {
        // Layout is not ready yet, so this keeps the current view.
        if (ActualWidth < 50 || ActualHeight < 50) return;
        double w = ActualWidth - RulerSize, h = ActualHeight - RulerSize;
        zoom = Math.Min((w - 50) / Doc.Width, (h - 50) / Doc.Height);
        pan = new Vector(RulerSize + (w - Doc.Width * zoom) / 2, RulerSize + (h - Doc.Height * zoom) / 2);
        InvalidateVisual();
        StatusChanged?.Invoke($"{zoom * 100:0}%");
    }

    /// <summary>
    /// Zooms about the centre of the element.
    /// </summary>
    public void ZoomBy(double f)
    {
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        ZoomAt(c, f);
    }

    /// <summary>
    /// Keeps the page point under the cursor fixed. At zoom 2 and pan 40,40, the screen point
    /// 140,60 is at 50,10 mm; zooming by 2 gives zoom 4 and pan -60,20, so 50,10 mm still lands on
    /// 140,60.
    /// </summary>
    private void ZoomAt(Point screen, double f)
    {
        var m = ToMm(screen);
        zoom = Math.Clamp(zoom * f, 0.05, 200);
        pan = new Vector(screen.X - m.X * zoom, screen.Y - m.Y * zoom);
        InvalidateVisual();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        // A near-zero previous width means this is the first real layout, so the view starts
        // fitted to the page.
        if (info.PreviousSize.Width < 10)
        {
            FitToPage();
            return;
        }
        InvalidateVisual();
    }

    /// <summary>
    /// Yields each visible layer with its index, limited to ViewLayer when that is set; selection,
    /// marquee and erase all go through this.
    /// </summary>
    private IEnumerable<(int, Layer)> VisibleLayers()
    {
        for (int i = 0; i < Doc.Layers.Count; i++)
            if (Doc.Layers[i].Visible && (ViewLayer < 0 || ViewLayer == i))
                yield return (i, Doc.Layers[i]);
    }

    /// <summary>
    /// A linear search by containment; returns -1 when the shape is in no layer.
    /// </summary>
    public int LayerOf(Shape s)
    {
        for (int i = 0; i < Doc.Layers.Count; i++)
            if (Doc.Layers[i].Shapes.Contains(s)) return i;
        return -1;
    }

    /// <summary>
    /// Returns Rect.Empty when nothing is selected, otherwise the union of the selected shapes'
    /// Bounds.
    /// </summary>
    public Rect SelectionBounds()
    {
        var r = Rect.Empty;
        foreach (var s in Selection) r.Union(s.Bounds);
        return r;
    }

    // Adding a shape to the selection also adds every shape sharing its group,
    // so grouped text and icons stay locked together.
   private void AddWithGroup(Shape s)
    {
        // Guid.Empty marks an ungrouped shape. Group members are searched in all of Doc.AllShapes,
        // not only in the visible layers.
        Selection.Add(s);
        if (s.Group == Guid.Empty) return;
        foreach (var o in Doc.AllShapes)
            if (o.Group == s.Group) Selection.Add(o);
    }

    /// <summary>
    /// Looks top-most first, from the last layer and the last shape backwards. The tolerance is 5
    /// screen pixels expressed in millimetres, which is 2.5 mm at zoom 2.
    /// </summary>
    private Shape? HitTest(Point mm)
    {
        double tol = 5 / zoom;
        for (int li = Doc.Layers.Count - 1; li >= 0; li--)
        {
            var layer = Doc.Layers[li];
            if (!layer.Visible || (ViewLayer >= 0 && ViewLayer != li)) continue;
            for (int i = layer.Shapes.Count - 1; i >= 0; i--)
            {
                var s = layer.Shapes[i];
                var b = s.Bounds;
                // Shapes without bounds can never be hit.
                if (b.IsEmpty) continue;
                // The inflated bounds act as a cheap prefilter before the exact tests.
                b.Inflate(tol, tol);
                if (!b.Contains(mm)) continue;
                // Closed shapes are hit anywhere inside; open shapes fall through to the distance
                // test, so they are hit only near their outline.
                if (!s.HasOpen && s.Contains(mm)) return s;
                if (s.DistanceTo(mm) <= tol) return s;
            }
        }
        return null;
    }

    // box for handles & scaling: picture box when picture-only, otherwise selection
    private Rect? ActiveBox()
    {
        // The picture box is used only while the picture is shown; otherwise this falls back to
        // the selection bounds.
        if (PictureSelected && Doc.Image is { } img && ShowPicture) return img.Place;
        if (Selection.Count > 0)
        {
            var sb = SelectionBounds();
            if (!sb.IsEmpty) return sb;
        }
        return null;
    }

    /// <summary>
    /// The picture is hit anywhere inside its placed rectangle; it is checked only after shapes, so
    /// shapes on top win.
    /// </summary>
    private bool PictureAt(Point mm) => Doc.Image is { } img && ShowPicture && img.Place.Contains(mm);

    /// <summary>
    /// Clears the shape selection so that only the picture is active and ActiveBox returns its box.
    /// </summary>
    public void SelectPicture()
    {
        if (Doc.Image == null) return;
        Selection.Clear();
        PictureSelected = true;
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    // Shapes in other visible layers (rendered dimmed) can be clicked as a shortcut to switch.
    private (int, Shape)? HitOtherLayer(Point mm)
    {
        if (ViewLayer < 0) return null;          // editing everything already; HitTest covers it
        // Uses the same tolerance and top-most order as HitTest, but skips the editable layer and
        // also returns the layer index.
        double tol = 5 / zoom;
        for (int li = Doc.Layers.Count - 1; li >= 0; li--)
        {
            var layer = Doc.Layers[li];
            if (li == ViewLayer || !layer.Visible) continue;
            for (int i = layer.Shapes.Count - 1; i >= 0; i--)
            {
                var s = layer.Shapes[i];
                var b = s.Bounds;
                if (b.IsEmpty) continue;
                b.Inflate(tol, tol);
                if (!b.Contains(mm)) continue;
                if ((!s.HasOpen && s.Contains(mm)) || s.DistanceTo(mm) <= tol) return (li, s);
            }
        }
        return null;
    }

    /// <summary>
    /// Respects both visibility and ViewLayer; the group expansion is not needed because every
    /// visible shape is taken anyway.
    /// </summary>
    public void SelectAll()
    {
        PictureSelected = false;
        Selection.Clear();
        foreach (var (_, layer) in VisibleLayers())
            foreach (var s in layer.Shapes) Selection.Add(s);
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    public void ClearSelection()
    {
        // Returns early when nothing is selected, so listeners get no redundant SelectionChanged.
        if (Selection.Count == 0 && !PictureSelected) return;
        PictureSelected = false;
        Selection.Clear();
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// Takes the shapes as given, without group expansion, and deselects the picture.
    /// </summary>
    public void SetSelection(IEnumerable<Shape> shapes)
    {
        PictureSelected = false;
        Selection.Clear();
        foreach (var s in shapes) Selection.Add(s);
        SelectionChanged?.Invoke();
        InvalidateVisual();
    }

    /// <summary>
    /// A selected picture takes priority: it is removed and the shapes stay. Otherwise every
    /// selected shape is removed from every layer as one undo step.
    /// </summary>
    public void DeleteSelection()
    {
        if (PictureSelected && Doc.Image != null)
        {
            BeforeChange?.Invoke();
            Doc.Image = null;
            PictureSelected = false;
            Changed?.Invoke();
            SelectionChanged?.Invoke();
            return;
        }
        if (Selection.Count == 0) return;
        BeforeChange?.Invoke();
        foreach (var layer in Doc.Layers) layer.Shapes.RemoveAll(Selection.Contains);
        Selection.Clear();
        Changed?.Invoke();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Moves by a millimetre delta. Each call is its own BeforeChange and Changed pair, so every
    /// nudge is a separate undo step.
    /// </summary>
    public void Nudge(double dx, double dy)
    {
        if (PictureSelected && Doc.Image != null)
        {
            BeforeChange?.Invoke();
            var r = Doc.Image.Place; r.Offset(dx, dy); Doc.Image.Place = r;
            Changed?.Invoke();
            return;
        }
        if (Selection.Count == 0) return;
        BeforeChange?.Invoke();
        var m = Matrix.Identity;
        m.Translate(dx, dy);
        foreach (var s in Selection) s.Transform(m);
        Changed?.Invoke();
    }

    /// <summary>
    /// Sets Dirty on each layer that holds a selected shape; the drag code calls it after
    /// transforming shapes in place, because Changed fires only on release.
    /// </summary>
    private void MarkSelectionDirty()
    {
        foreach (var layer in Doc.Layers)
            if (layer.Shapes.Any(Selection.Contains)) layer.Dirty = true;
    }

    /// <summary>
    /// Later draws cover earlier ones. The background is drawn first; then, in millimetres, the
    /// page, grid, picture, layers, ghost outlines, selection and drag previews. After the Pop come
    /// the screen-space handles, the rulers and the empty-page hint.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(CanvasBg, null, new Rect(0, 0, ActualWidth, ActualHeight));

        // Everything up to the matching Pop is in page millimetres.
        dc.PushTransform(new MatrixTransform(zoom, 0, 0, zoom, pan.X, pan.Y));
        // One screen pixel in millimetres, so strokes stay 1 px wide at any zoom.
        double px = 1 / zoom;
        // page + shadow
        dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)), null,
            new Rect(3 * px, 3 * px, Doc.Width, Doc.Height));
        dc.DrawRectangle(PageBrush, new Pen(new SolidColorBrush(Color.FromRgb(120, 130, 140)), px),
            new Rect(0, 0, Doc.Width, Doc.Height));
        // The grid is drawn only above 1 px per mm, so its 10 mm lines are always more than 10 px
        // apart.
        if (zoom > 1)
        {
            var grid = new Pen(new SolidColorBrush(Color.FromRgb(236, 238, 241)), px);
            for (double x = 10; x < Doc.Width; x += 10)
                dc.DrawLine(grid, new Point(x, 0), new Point(x, Doc.Height));
            for (double y = 10; y < Doc.Height; y += 10)
                dc.DrawLine(grid, new Point(0, y), new Point(Doc.Width, y));
        }

        // bitmap
        var img = Doc.Image;
        if (img != null && ShowPicture)
        {
            // Rebuilds the bitmap when none is cached yet or when the pixel array reference
            // changed.
            if (bmp == null || bmpKey != img.Bgra) { bmp = ImageOps.ToBitmap(img); bmpKey = img.Bgra; }
            // The checker behind the image shows through its transparent pixels.
            dc.DrawRectangle(Checker, null, img.Place);   // transparency showing through
            dc.DrawImage(bmp, img.Place);
        }

        foreach (var (_, layer) in VisibleLayers())
        {
            // The fill uses the layer colour; the outline uses 55% of each colour channel at alpha
            // 220, so it is a darker shade of the same colour.
            var fill = new SolidColorBrush(layer.Color);
            fill.Freeze();
            var stroke = new SolidColorBrush(Color.FromArgb(220, (byte)(layer.Color.R * 0.55), (byte)(layer.Color.G * 0.55), (byte)(layer.Color.B * 0.55)));
            dc.DrawGeometry(fill, new Pen(stroke, px), layer.Geo);
        }

        // Shapes on the other visible layers render as faint outlines so you know
        // they're there and where — you can click one to switch to its layer.
        if (ViewLayer >= 0)
        {
            var ghost = new Pen(new SolidColorBrush(Color.FromArgb(90, 80, 90, 110)), px);
            for (int li = 0; li < Doc.Layers.Count; li++)
            {
                if (li == ViewLayer || !Doc.Layers[li].Visible) continue;
                dc.DrawGeometry(null, ghost, Doc.Layers[li].Geo);
            }
        }

        // Outlines are drawn per selected shape over the layer drawing, so the selection is
        // visible even inside a merged layer geometry.
        if (Selection.Count > 0)
        {
            var selPen = new Pen(new SolidColorBrush(Color.FromRgb(0, 120, 215)), 2 * px);
            foreach (var s in Selection)
                dc.DrawGeometry(null, selPen, s.ToGeometry(FillRule.EvenOdd));
        }

        // Previews the eraser footprint. A single point gets a 0.01 mm segment so that the round
        // caps produce a dot. The widened, round-capped path matches the pen that CommitErase
        // uses.
        if (drag == Drag.Erase && eraseStroke.Count > 0)
        {
            var g = new StreamGeometry();
            using (var ctx = g.Open())
            {
                ctx.BeginFigure(eraseStroke[0], false, false);
                if (eraseStroke.Count == 1) ctx.LineTo(new Point(eraseStroke[0].X + 0.01, eraseStroke[0].Y), true, false);
                else ctx.PolyLineTo(eraseStroke.Skip(1).ToList(), true, false);
            }
            var wide = g.GetWidenedPathGeometry(new Pen(Brushes.Black, EraserSize) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round });
            dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(70, 255, 0, 0)), new Pen(Brushes.Red, 1.5 * px) { DashStyle = new DashStyle(new double[] { 4, 3 }, 0), LineJoin = PenLineJoin.Round }, wide);
        }
        // The Line tool also covers any tool that is not Rect or Ellipse while in Draw mode.
        if (drag == Drag.Draw)
        {
            var pen = new Pen(new SolidColorBrush(Color.FromRgb(0, 120, 215)), 1.5 * px) { DashStyle = DashStyles.Dash };
            var r = Normalize(startMm, drawEnd);
            if (Tool == Tool.Rect) dc.DrawRectangle(null, pen, r);
            else if (Tool == Tool.Ellipse) dc.DrawEllipse(null, pen, new Point(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width / 2, r.Height / 2);
            else dc.DrawLine(pen, startMm, drawEnd);
        }
        // The crossing and enclosing marquees differ in colour and dash, so the user can tell
        // which rule will apply.
        if (drag == Drag.Marquee)
        {
            var r = Normalize(startMm, drawEnd);
            var c = marqueeCrossing ? Color.FromRgb(30, 160, 80) : Color.FromRgb(0, 120, 215);
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(35, c.R, c.G, c.B)),
                             new Pen(new SolidColorBrush(c), px) { DashStyle = marqueeCrossing ? DashStyles.Dash : DashStyles.Solid }, r);
        }
        // The eraser circle follows the pointer with radius EraserSize/2 mm, except while panning.
        if (Tool == Tool.Eraser && hover && drag != Drag.Pan)
            dc.DrawEllipse(null, new Pen(Brushes.Crimson, px), hoverMm, EraserSize / 2, EraserSize / 2);
        dc.Pop();

        // handles in screen space
        if (Tool == Tool.Select)
        {
            // Handles are drawn in screen space, so they stay 8 px at every zoom.
            var bounds = ActiveBox();
            if (bounds is { } sb)
            {
                var sr = new Rect(ToScreen(sb.TopLeft), ToScreen(sb.BottomRight));
                bool pic = PictureSelected;
                // picture box gets an orange dashed outline when the picture is selected
                dc.DrawRectangle(null, new Pen(new SolidColorBrush(pic ? Color.FromRgb(230, 120, 0) : Color.FromRgb(0, 120, 215)), 1.5) { DashStyle = DashStyles.Dash }, sr);
                // Each handle is an 8 px square centred on its point.
                var hpts = HandlePoints(sr);
                for (int hi = 0; hi < hpts.Length; hi++)
                {
                    if (pic && hi % 2 == 1) continue;    // edge handles are vector-only
                    dc.DrawRectangle(Brushes.White, new Pen(new SolidColorBrush(pic ? Color.FromRgb(230, 120, 0) : Color.FromRgb(0, 120, 215)), 1.5),
                        new Rect(hpts[hi].X - 4, hpts[hi].Y - 4, 8, 8));
                }
            }
        }
        // The rulers are drawn after the canvas, so they cover the content scrolled under them.
        DrawRulers(dc);
        // Shown only when the document has no layers and no picture.
        if (Doc.Layers.Count == 0 && Doc.Image == null)
        {
            var hint = new FormattedText(Lang.T("hintEmpty"), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(Lang.Font()), 16, new SolidColorBrush(Color.FromRgb(110, 120, 135)), 1.0) { TextAlignment = TextAlignment.Center };
            dc.DrawText(hint, new Point(pan.X + Doc.Width * zoom / 2, pan.Y + Doc.Height * zoom / 2 - hint.Height / 2));
        }
    }

    /// <summary>
    /// Draws the top and left rulers in screen pixels. Each ruler is clipped to its own strip,
    /// marks the page span in white, and ends with a line at the page's far edge.
    /// </summary>
    private void DrawRulers(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        var back = new SolidColorBrush(Color.FromRgb(221, 226, 232));
        var page = Brushes.White;
        var thin = new Pen(new SolidColorBrush(Color.FromRgb(154, 164, 176)), 1);
        var mid = new Pen(new SolidColorBrush(Color.FromRgb(85, 96, 110)), 1);
        var unit = new Pen(new SolidColorBrush(Color.FromRgb(138, 148, 160)), 1);
        var text = new SolidColorBrush(Color.FromRgb(51, 61, 74));
        // Smallest step whose spacing is at least readable is the labelled one; a fifth of it gets fine ticks.
        double major = RulerSteps.FirstOrDefault(s => s * zoom >= 48);
        // FirstOrDefault returns 0 when no step reaches 48 px, so the coarsest step is used. At
        // zoom 2, the major step is 50 mm (100 px) and the minor step is 10 mm (20 px), so fine
        // ticks are drawn.
        if (major == 0) major = RulerSteps[^1];
        double minor = major / 5;
        // Fine ticks are drawn only if they are at least 5 px apart.
        bool fine = minor * zoom >= 5;

        // The page edges in screen pixels, used for the white span and the end lines.
        double pageL = pan.X, pageR = pan.X + Doc.Width * zoom;
        double pageT = pan.Y, pageB = pan.Y + Doc.Height * zoom;

        // ---- top ruler ----
        var topRect = new Rect(RulerSize, 0, Math.Max(0, w - RulerSize), RulerSize);
        dc.DrawRectangle(back, null, topRect);
        dc.PushClip(new RectangleGeometry(topRect));
        dc.DrawRectangle(page, null, new Rect(pageL, 0, pageR - pageL, RulerSize));
        if (fine)
            for (double mm = 0; mm <= Doc.Width + 1e-6; mm += minor)
            {
                // Rounding plus 0.5 puts the 1 px line on a pixel centre, so it draws crisp.
                double x = Math.Round(pan.X + mm * zoom) + 0.5;
                // The 2 px allowance lets the tick at the ruler's inner edge still show.
                if (x >= RulerSize - 2 && x <= w) dc.DrawLine(unit, new Point(x, RulerSize - 5), new Point(x, RulerSize));
            }
        FormattedText LabelH(string s) => new(s, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(Lang.Font()), 10, text, 1.0);
        for (double mm = 0; mm <= Doc.Width + 1e-6; mm += major)
        {
            double x = Math.Round(pan.X + mm * zoom) + 0.5;
            if (x < RulerSize - 2 || x > w) continue;
            dc.DrawLine(mid, new Point(x, 5), new Point(x, RulerSize));
            // The label sits 3 px right of its tick, formatted with Lang.N().
            dc.DrawText(LabelH(mm.ToString(Lang.N())), new Point(x + 3, 1));
        }
        dc.DrawLine(thin, new Point(Math.Round(pageR) + 0.5, 0), new Point(Math.Round(pageR) + 0.5, RulerSize));
        dc.Pop();

        // ---- left ruler ----
        var leftRect = new Rect(0, RulerSize, RulerSize, Math.Max(0, h - RulerSize));
        dc.DrawRectangle(back, null, leftRect);
        dc.PushClip(new RectangleGeometry(leftRect));
        dc.DrawRectangle(page, null, new Rect(0, pageT, RulerSize, pageB - pageT));
        if (fine)
            for (double mm = 0; mm <= Doc.Height + 1e-6; mm += minor)
            {
                double y = Math.Round(pan.Y + mm * zoom) + 0.5;
                if (y >= RulerSize - 2 && y <= h) dc.DrawLine(unit, new Point(RulerSize - 5, y), new Point(RulerSize, y));
            }
        for (double mm = 0; mm <= Doc.Height + 1e-6; mm += major)
        {
            double y = Math.Round(pan.Y + mm * zoom) + 0.5;
            if (y < RulerSize - 2 || y > h) continue;
            dc.DrawLine(mid, new Point(5, y), new Point(RulerSize, y));
            // horizontal label rotated -90°, reading bottom-to-top — the classic ruler look
            dc.PushTransform(new RotateTransform(-90, 1, y - 3));
            dc.DrawText(LabelH(mm.ToString(Lang.N())), new Point(1, y - 3));
            dc.Pop();
        }
        dc.DrawLine(thin, new Point(0, Math.Round(pageB) + 0.5), new Point(RulerSize, Math.Round(pageB) + 0.5));
        dc.Pop();

        // corner + the border lines that border the canvas
        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(201, 209, 219)), null, new Rect(0, 0, RulerSize, RulerSize));
        var unitText = new FormattedText(Lang.T("mm"), CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(Lang.Font()), 9, text, 1.0);
        dc.DrawText(unitText, new Point((RulerSize - unitText.Width) / 2, 5));
        dc.DrawLine(thin, new Point(0, RulerSize + 0.5), new Point(w, RulerSize + 0.5));
        dc.DrawLine(thin, new Point(RulerSize + 0.5, 0), new Point(RulerSize + 0.5, h));
    }

    /// <summary>
    /// Handle order is 0 top-left, 1 top-middle, 2 top-right, 3 right-middle, 4 bottom-right, 5
    /// bottom-middle, 6 bottom-left and 7 left-middle. Even indices are corners and odd ones are
    /// edges; the picture checks, HandleCursor and ScaleDrag rely on this.
    /// </summary>
    private static Point[] HandlePoints(Rect r) => new[]
    {
        r.TopLeft, new Point(r.X + r.Width / 2, r.Y), r.TopRight,
        new Point(r.Right, r.Y + r.Height / 2), r.BottomRight,
        new Point(r.X + r.Width / 2, r.Bottom), r.BottomLeft, new Point(r.X, r.Y + r.Height / 2)
    };

    /// <summary>
    /// Each handle has a 15 px square hit area around its point; the first match in index order
    /// wins.
    /// </summary>
    private int HandleAt(Point screen)
    {
        if (Tool != Tool.Select) return -1;
        var box = ActiveBox();
        if (box is not { } sb) return -1;
        var pts = HandlePoints(new Rect(ToScreen(sb.TopLeft), ToScreen(sb.BottomRight)));
        for (int i = 0; i < pts.Length; i++)
        {
            if (PictureSelected && i % 2 == 1) continue;     // edge handles are vector-only
            if (Math.Abs(screen.X - pts[i].X) <= 7 && Math.Abs(screen.Y - pts[i].Y) <= 7) return i;
        }
        return -1;
    }

    /// <summary>
    /// Builds the same rectangle whichever two opposite corners are given.
    /// </summary>
    private static Rect Normalize(Point a, Point b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y));

    // ---------------- input ----------------

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Each 120-unit wheel notch scales by 1.15 and negative deltas shrink, so two notches up
        // zoom by 1.3225 around the cursor.
        ZoomAt(e.GetPosition(this), Math.Pow(1.15, e.Delta / 120.0));
        StatusChanged?.Invoke($"{zoom * 100:0}%");
    }

    protected override void OnMouseEnter(MouseEventArgs e) => hover = true;
    /// <summary>
    /// Redraws on leave so the eraser circle disappears.
    /// </summary>
    protected override void OnMouseLeave(MouseEventArgs e) { hover = false; InvalidateVisual(); }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        Focus();
        var sp = e.GetPosition(this);
        var mm = ToMm(sp);
        // All modes read these positions, so they are recorded before any early return.
        lastScreen = sp; lastMm = mm; startMm = mm; drawEnd = mm;

        // rulers are not a drawing surface
        if (sp.X < RulerSize || sp.Y < RulerSize) { if (e.ChangedButton == MouseButton.Left) return; }

        // The middle and right buttons always pan, whatever the tool.
        if (e.ChangedButton == MouseButton.Middle || e.ChangedButton == MouseButton.Right || Tool == Tool.Pan)
        {
            drag = Drag.Pan;
            CaptureMouse();
            Cursor = Cursors.SizeAll;
            return;
        }
        if (e.ChangedButton != MouseButton.Left) return;

        switch (Tool)
        {
            case Tool.Select:
            {
                // double-click on text / a text icon opens it for editing
                if (e.ClickCount == 2)
                {
                    var clicked = HitTest(mm);
                    var tgt = clicked == null ? null
                        : Doc.AllShapes.FirstOrDefault(s => s.Group == clicked.Group && clicked.Group != Guid.Empty && s.Text != null)
                          ?? (clicked.Text != null ? clicked : null);
                    if (tgt != null) { EditTextRequested?.Invoke(tgt); return; }
                }
                // Ctrl makes clicks and the marquee add to the selection instead of replacing it.
                bool add = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                int h = HandleAt(sp);
                // Handles are tested before shapes, so a handle lying over a shape still scales.
                if (h >= 0)
                {
                    picDrag = PictureSelected;
                    // ActiveBox is not null here, because HandleAt returns 0 or more only when a
                    // box exists.
                    drag = Drag.Scale; handle = h; curBounds = startBounds = ActiveBox()!.Value; moved = false;
                    CaptureMouse();
                    return;
                }
                var hit = HitTest(mm);
                if (hit != null)
                {
                    PictureSelected = false; picDrag = false;
                    // A Ctrl click on an already selected shape removes only that shape, not its
                    // group, and starts no drag.
                    if (!Selection.Contains(hit))
                    {
                        if (!add) Selection.Clear();
                        AddWithGroup(hit);
                    }
                    else if (add) { Selection.Remove(hit); SelectionChanged?.Invoke(); InvalidateVisual(); return; }
                    // A plain click on a selected shape keeps the whole selection, so the drag
                    // moves all of it.
                    drag = Drag.Move; moved = false;
                    CaptureMouse();
                    SelectionChanged?.Invoke();
                }
                else
                {
                    // empty selection: clicking inside the current box still lets you move/scale it as a whole
                    if (Selection.Count > 0 && !add)
                    {
                        var sb = SelectionBounds();
                        // The selection is left as it is and the drag moves it whole.
                        if (sb.Contains(mm)) { picDrag = false; drag = Drag.Move; moved = false; CaptureMouse(); break; }
                    }
                    // clicking a shape on another layer selects it right away and switches
                    // the active layer to it, so the next drag moves it there.
                    if (HitOtherLayer(mm) is { } other && other.Item2 is { } os)
                    {
                        int ol = other.Item1;
                        LayerSwitchRequested?.Invoke(ol);
                        PictureSelected = false; picDrag = false;
                        Selection.Clear(); AddWithGroup(os);
                        SelectionChanged?.Invoke();
                        drag = Drag.Move; moved = false;
                        CaptureMouse();
                        break;
                    }
                    // The picture is tested last, so shapes and the selection box take precedence
                    // over it.
                    if (PictureAt(mm))
                    {
                        Selection.Clear();
                        PictureSelected = true; picDrag = true;
                        SelectionChanged?.Invoke();
                        drag = Drag.Move; moved = false;
                        CaptureMouse();
                    }
                    else
                    {
                        PictureSelected = false; picDrag = false;
                        // Without Ctrl the old selection is dropped at press time; the marquee
                        // rebuilds it on release.
                        if (!add && Selection.Count > 0) Selection.Clear();
                        SelectionChanged?.Invoke();
                        drag = Drag.Marquee;
                        CaptureMouse();
                    }
                }
                break;
            }
            case Tool.Eraser:
                drag = Drag.Erase;
                eraseStroke.Clear(); eraseStroke.Add(mm);
                CaptureMouse();
                break;
            case Tool.Rect: case Tool.Ellipse: case Tool.Line:
                drag = Drag.Draw;
                CaptureMouse();
                break;
            // Text, colour pick and magic erase are one-shot requests that start no drag.
            case Tool.Text:
                TextRequested?.Invoke(mm);
                break;
            case Tool.PickColor:
                PickRequested?.Invoke(mm);
                break;
            case Tool.MagicErase:
                MagicRequested?.Invoke(mm);
                break;
        }
        InvalidateVisual();
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        var sp = e.GetPosition(this);
        var mm = ToMm(sp);
        hoverMm = mm;
        hover = true;
        // With no drag active, this updates the cursor and the coordinate readout; the eraser
        // redraws so that its circle follows the pointer.
        if (drag == Drag.None)
        {
            Cursor = Tool switch
            {
                Tool.Eraser => Cursors.Cross,
                Tool.Text => Cursors.IBeam,
                Tool.Rect or Tool.Ellipse or Tool.Line or Tool.PickColor or Tool.MagicErase => Cursors.Cross,
                Tool.Pan => Cursors.Hand,
                _ => HandleCursor(HandleAt(sp)),
            };
            StatusChanged?.Invoke($"{mm.X:0.#} {Lang.T("mm")} × {mm.Y:0.#} {Lang.T("mm")}");
            if (Tool == Tool.Eraser) InvalidateVisual();
            return;
        }

        switch (drag)
        {
            case Drag.Pan:
                // Panning works in screen pixels, so it is independent of zoom.
                pan += sp - lastScreen;
                break;
            case Drag.Move:
                if (!moved)
                {
                    // Movement under 3 screen pixels is ignored. The early return skips the lastMm
                    // update, so the first real step includes the distance from the press point.
                    if (Math.Abs(mm.X - startMm.X) * zoom < 3 && Math.Abs(mm.Y - startMm.Y) * zoom < 3) return;
                    BeforeChange?.Invoke();
                    moved = true;
                }
                if (picDrag && Doc.Image != null)
                {
                    // The picture moves by the millimetre delta since the last event.
                    var r = Doc.Image.Place; r.Offset(mm.X - lastMm.X, mm.Y - lastMm.Y); Doc.Image.Place = r;
                }
                else
                {
                    var m = Matrix.Identity;
                    // Each event applies only the delta since the previous one, because the shapes
                    // were already moved by the earlier steps.
                    m.Translate(mm.X - lastMm.X, mm.Y - lastMm.Y);
                    foreach (var s in Selection) s.Transform(m);
                    MarkSelectionDirty();
                    DragMoved?.Invoke();
                }
                break;
            case Drag.Scale:
                // Scaling has no movement threshold: the first move after grabbing a handle starts
                // the undo step.
                if (!moved) { BeforeChange?.Invoke(); moved = true; }
                ScaleDrag(mm);
                break;
            case Drag.Marquee:
                drawEnd = mm;
                marqueeCrossing = mm.X < startMm.X;
                StatusChanged?.Invoke(marqueeCrossing ? Lang.T("marqueeTouch") : Lang.T("marqueeEnclose"));
                break;
            case Drag.Erase:
                // A point is stored only when it is more than 0.15 mm from the last one, which
                // keeps the stroke small.
                if ((mm - eraseStroke[^1]).Length > 0.15) eraseStroke.Add(mm);
                break;
            case Drag.Draw:
                drawEnd = mm;
                // Shift squares rectangles and ellipses to the larger extent, keeping the drag
                // direction. For example, start 10,10 and pointer 30,15 give d=20 and an end of
                // 30,30.
                if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0 && Tool != Tool.Line)
                {
                    double d = Math.Max(Math.Abs(mm.X - startMm.X), Math.Abs(mm.Y - startMm.Y));
                    drawEnd = new Point(startMm.X + Math.Sign(mm.X - startMm.X) * d, startMm.Y + Math.Sign(mm.Y - startMm.Y) * d);
                }
                // Shows the size of the shape being drawn.
                StatusChanged?.Invoke($"{Math.Abs(drawEnd.X - startMm.X):0.#} × {Math.Abs(drawEnd.Y - startMm.Y):0.#} {Lang.T("mm")}");
                break;
        }
        // These are updated only after a handled move step; the Move threshold return skips them.
        lastScreen = sp; lastMm = mm;
        InvalidateVisual();
    }

    private static Cursor HandleCursor(int h) => h switch
    {
        0 or 4 => Cursors.SizeNWSE,
        2 or 6 => Cursors.SizeNESW,
        1 or 5 => Cursors.SizeNS,
        3 or 7 => Cursors.SizeWE,
        _ => Cursors.Arrow
    };

    private void ScaleDrag(Point mm)
    {
        // opposite edges of the box stay put while dragging any handle
        double l = startBounds.Left, t = startBounds.Top, r = startBounds.Right, b = startBounds.Bottom;
        // These flags say which edges follow the pointer; the edges not flagged keep their
        // startBounds position.
        bool left = handle is 0 or 6 or 7;
        bool right = handle is 2 or 3 or 4;
        bool up = handle is 0 or 1 or 2;
        bool down = handle is 4 or 5 or 6;

        // Each moving edge stays at least 0.5 mm from its opposite edge, so dragging past it
        // clamps the box instead of flipping it.
        if (left) l = Math.Min(mm.X, r - 0.5);
        if (right) r = Math.Max(mm.X, l + 0.5);
        if (up) t = Math.Min(mm.Y, b - 0.5);
        if (down) b = Math.Max(mm.Y, t + 0.5);

        // corner handles keep aspect unless Shift is held; the picture always keeps it
        if (handle is 0 or 2 or 4 or 6 && (picDrag || (Keyboard.Modifiers & ModifierKeys.Shift) == 0))
        {
            double sx = (r - l) / startBounds.Width, sy = (b - t) / startBounds.Height;
            double s = Math.Max(sx, sy);
            double nw = startBounds.Width * s, nh = startBounds.Height * s;
            if (left) l = r - nw; else r = l + nw;
            if (up) t = b - nh; else b = t + nh;
        }

        // Each side is at least 0.1 mm, so later scale factors never divide by zero.
        var nb = new Rect(l, t, Math.Max(0.1, r - l), Math.Max(0.1, b - t));

        if (picDrag && Doc.Image != null)
        {
            Doc.Image.Place = nb;            // picture is placed into the new box
            curBounds = nb;
            StatusChanged?.Invoke($"{Lang.T("img")} {nb.Width:0.#} × {nb.Height:0.#} {Lang.T("mm")}");
            SelectionChanged?.Invoke();
            return;
        }

        // A degenerate current box cannot be scaled by ratio, so the step is skipped.
        if (curBounds.Width < 1e-6 || curBounds.Height < 1e-6) return;
        double sxz = nb.Width / curBounds.Width, syz = nb.Height / curBounds.Height;
        // Maps curBounds onto nb through x' = nb.X + (x - cur.X) * sxz. For example, cur
        // 10,10,20,20 and nb 10,10,40,20 give sxz=2 and offset -10, so x=30 goes to 50, the new
        // right edge.
        var m = new Matrix(sxz, 0, 0, syz, nb.X - curBounds.X * sxz, nb.Y - curBounds.Y * syz);
        foreach (var s in Selection) s.Transform(m);
        MarkSelectionDirty();
        curBounds = nb;
        StatusChanged?.Invoke($"{nb.Width:0.#} × {nb.Height:0.#} {Lang.T("mm")}");
        SelectionChanged?.Invoke();
    }

    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        var d = drag;
        // The drag is reset before committing, so the previews and handles render in their final
        // state.
        drag = Drag.None;
        if (IsMouseCaptured) ReleaseMouseCapture();
        Cursor = Cursors.Arrow;

        switch (d)
        {
            case Drag.Move:
                if (moved)
                {
                    // Picture drags never change layer. A valid tab index moves the selected
                    // shapes to the end of that layer and makes it active.
                    int target = picDrag ? -1 : (LayerTabUnderMouse?.Invoke() ?? -1);
                    if (target >= 0 && target < Doc.Layers.Count)
                    {
                        foreach (var l in Doc.Layers) l.Shapes.RemoveAll(Selection.Contains);
                        Doc.Layers[target].Shapes.AddRange(Selection);
                        ActiveLayer = target;
                    }
                    // Changed fires only if the drag really moved, which matches the BeforeChange
                    // that fired at the threshold.
                    Changed?.Invoke();
                }
                break;
            case Drag.Scale:
                if (moved) Changed?.Invoke();
                break;
            case Drag.Marquee:
                var rect = Normalize(startMm, drawEnd);
                // A marquee under 3 px in both directions counts as a click on empty space; the
                // selection was already cleared at press time unless Ctrl was held.
                if (rect.Width * zoom < 3 && rect.Height * zoom < 3)
                {
                    SelectionChanged?.Invoke();
                    break;
                }
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) Selection.Clear();
                foreach (var (_, layer) in VisibleLayers())
                    foreach (var s in layer.Shapes)
                    {
                        var b = s.Bounds;
                        if (b.IsEmpty) continue;
                        // A crossing marquee takes shapes whose bounds touch it, an enclosing one
                        // takes only shapes fully inside it, and both expand to whole groups.
                        if (marqueeCrossing ? rect.IntersectsWith(b) : rect.Contains(b)) AddWithGroup(s);
                    }
                SelectionChanged?.Invoke();
                break;
            case Drag.Erase:
                CommitErase();
                break;
            case Drag.Draw:
                CommitDraw();
                break;
        }

        // These run for every mouse up, including clicks that started no drag; the status returns
        // to the zoom readout.
        DragEnded?.Invoke();
        StatusChanged?.Invoke($"{zoom * 100:0}%");
        InvalidateVisual();
    }

    /// <summary>
    /// Adds the drawn shape to the active layer and selects it as a single undo step.
    /// </summary>
    private void CommitDraw()
    {
        var r = Normalize(startMm, drawEnd);
        // A line is rejected when shorter than 0.5 mm, and a rectangle or ellipse when either side
        // is under 0.5 mm. For example, 10x0.3 mm is dropped with no undo step.
        if (Tool == Tool.Line ? (drawEnd - startMm).Length < 0.5 : (r.Width < 0.5 || r.Height < 0.5)) return;
        BeforeChange?.Invoke();
        // Drawing on an empty document first creates a layer to hold the shape.
        if (Doc.Layers.Count == 0) Doc.Layers.Add(new Layer { Name = Lang.T("layer") });
        ActiveLayer = Math.Clamp(ActiveLayer, 0, Doc.Layers.Count - 1);
        var s = Tool switch
        {
            Tool.Rect => ShapeFactory.Rect(r.X, r.Y, r.Width, r.Height),
            Tool.Ellipse => ShapeFactory.Ellipse(r.X, r.Y, r.Width, r.Height),
            _ => ShapeFactory.Line(startMm, drawEnd)
        };
        Doc.Layers[ActiveLayer].Shapes.Add(s);
        SetSelection(new[] { s });
        Changed?.Invoke();
    }

    /// <summary>
    /// Applies the finished eraser stroke to the visible layers and replaces the affected shapes.
    /// </summary>
    private void CommitErase()
    {
        if (eraseStroke.Count == 0) return;
        double rad = EraserSize / 2;
        // The stroke's bounds, grown by the eraser radius, prefilter the shapes that can be
        // touched.
        var sb = Geo.BoundsOf(eraseStroke);
        sb.Inflate(rad, rad);
        bool changed = false;
        // The visible layers are copied to a list before their shape lists are edited.
        foreach (var (_, layer) in VisibleLayers().ToList())
        {
            var cand = layer.Shapes.Where(s => !s.Bounds.IsEmpty && s.Bounds.IntersectsWith(sb)).ToList();
            if (cand.Count == 0) continue;

            // strokes, lines and arrows — anything with open paths — are erased by distance alone,
            // otherwise the filled-region test below would treat the whole line as "inside" and
            // delete it outright on the first touch.
            var lines = cand.Where(s => s.HasOpen && eraseStroke.Any(p => s.DistanceTo(p) <= rad)).ToList();
            // A filled shape is hit when any stroke point lies inside it or within the radius of
            // its outline; only stroke points are tested, not the segments between them.
            var fills = cand.Where(s => !s.HasOpen && eraseStroke.Any(p => s.Contains(p) || s.DistanceTo(p) <= rad)).ToList();
            // The undo step is taken before the first shape the stroke touches is changed.
            if (!changed && lines.Count + fills.Count > 0) BeforeChange?.Invoke();
            // Open shapes hit by the stroke are removed whole.
            foreach (var s in lines) layer.Shapes.Remove(s);
            if (lines.Count > 0) changed = true;
            if (fills.Count == 0) continue;

            // filled shapes are erased through rasterisation
            var stroke = eraseStroke.ToList();
            // Raster.Process receives the hit fills and a callback that draws the stroke with the
            // same round pen as the preview; the shapes it returns replace the fills.
            var pieces = Raster.Process(fills, 0, false, dc =>
            {
                var g = new StreamGeometry();
                using (var ctx = g.Open())
                {
                    ctx.BeginFigure(stroke[0], false, false);
                    if (stroke.Count == 1) ctx.LineTo(new Point(stroke[0].X + 0.01, stroke[0].Y), true, false);
                    else ctx.PolyLineTo(stroke.Skip(1).ToList(), true, false);
                }
                dc.DrawGeometry(null, new Pen(Brushes.Black, EraserSize) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round }, g);
            }, null, 0.7);
            foreach (var s in fills) layer.Shapes.Remove(s);
            // The replacement pieces are appended, so they end up last in the layer's order, which
            // HitTest searches first.
            layer.Shapes.AddRange(pieces);
            changed = true;
        }
        eraseStroke.Clear();
        // The selection is cleared because erased shapes may have been removed or replaced.
        Selection.Clear();
        if (changed) Changed?.Invoke();
        SelectionChanged?.Invoke();
    }
}
