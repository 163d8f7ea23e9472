/*
 * Text in the main window: the Text tool's click asks for a text in a small dialog and adds its
 * outlines (ShapeFactory.FromText) to the active layer at the click; a double-click on a text opens
 * the dialog filled from its TextInfo and replaces the whole group where it stood. One undo step each.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SimpleSignman;

public partial class MainWindow
{
    void AddTextCommands()
    {
        canvas.TextRequested += at =>
        {
            if (AskText(new TextInfo { Font = "Arial", Size = 20 }) is not { } t) return;
            var shapes = ShapeFactory.FromText(t, at);
            if (shapes.Count == 0) return;
            BeginChange();
            var doc = canvas.Doc;
            if (doc.Layers.Count == 0) doc.Layers.Add(new Layer { Name = Lang.T("layer") });
            doc.Layers[Math.Clamp(ActiveLayer, 0, doc.Layers.Count - 1)].Shapes.AddRange(shapes);
            canvas.SetSelection(shapes);
            AfterChange();
        };
        canvas.EditTextRequested += shape =>
        {
            if (shape.Text is null || AskText(shape.Text) is not { } t) return;
            var doc = canvas.Doc;
            var group = doc.AllShapes.Where(s => s == shape || (shape.Group != Guid.Empty && s.Group == shape.Group)).ToList();
            var shapes = ShapeFactory.FromText(t, new Point());
            if (shapes.Count == 0) return;
            // The new outlines take the top-left corner of the old ones.
            Rect Box(List<Shape> ss) => Geo.BoundsOf(ss.SelectMany(s => s.Contours).SelectMany(c => c.Pts));
            Rect was = Box(group), now = Box(shapes);
            var move = Matrix.Identity;
            move.Translate(was.X - now.X, was.Y - now.Y);
            foreach (var s in shapes) s.Transform(move);
            BeginChange();
            var layer = doc.Layers[canvas.LayerOf(shape)];
            foreach (var l in doc.Layers) l.Shapes.RemoveAll(group.Contains);
            layer.Shapes.AddRange(shapes);
            canvas.SetSelection(shapes);
            AfterChange();
        };
    }

    /// <summary>The text dialog: text, font, size in mm, bold and italic; null when cancelled.</summary>
    TextInfo? AskText(TextInfo start)
    {
        var w = new Window { SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize };
        RemoteUi.Style(w, this, "Text", 420);
        var text = new TextBox { Text = start.Text, AcceptsReturn = true, MinHeight = 56, Margin = new Thickness(0, 6, 0, 0) };
        var font = new ComboBox { IsEditable = true, Width = 180, Height = 28, Margin = new Thickness(0, 0, 8, 0),
            ItemsSource = System.Windows.Media.Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n).ToList(), Text = start.Font };
        var size = new TextBox { Text = start.Size.ToString(), Width = 50, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
        var bold = new CheckBox { Content = "Bold", IsChecked = start.Bold, Margin = new Thickness(12, 6, 0, 0) };
        var italic = new CheckBox { Content = "Italic", IsChecked = start.Italic, Margin = new Thickness(12, 6, 0, 0) };
        TextInfo? result = null;
        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(RemoteUi.Text("Text:"));
        panel.Children.Add(text);
        panel.Children.Add(RemoteUi.Row(font, size, RemoteUi.Text(" mm"), bold, italic));
        panel.Children.Add(RemoteUi.Row(
            RemoteUi.Button("OK", () =>
            {
                if (!double.TryParse(size.Text, out double mm) || mm <= 0 || text.Text.Length == 0) return;
                result = new TextInfo { Text = text.Text, Font = font.Text, Size = mm, Bold = bold.IsChecked == true, Italic = italic.IsChecked == true };
                w.DialogResult = true;
            }, true),
            RemoteUi.Button("Cancel", w.Close)));
        w.Content = panel;
        w.Loaded += (_, _) => text.Focus();
        w.ShowDialog();
        return result;
    }
}
