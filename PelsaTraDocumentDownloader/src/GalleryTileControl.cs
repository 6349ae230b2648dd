/*
 * Presents one gallery document as a button whose content stacks three layers in one grid: a
 * centred app name, a top-aligned preview image and a bottom gradient strip with three text lines.
 * Every visible value and command comes from bindings to a GalleryTileViewModel set as the data
 * context. A click reaches the open command through a hand-written handler, and the context menu
 * reaches open, rename and delete through command bindings. MeasureOverride fixes the tile's size
 * from the available width, so tiles keep one aspect ratio.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// A gallery tile: the first-page preview under a gradient strip with title, meta and state. A
/// click opens the document; the context menu opens, renames or deletes it.
/// </summary>
internal sealed class GalleryTileControl : Button
{
    /// <summary>
    /// Height is width divided by this ratio; for example, a 320-wide tile is about 225 high.
    /// </summary>
    private const double TileAspect = 1.42;

    public GalleryTileControl()
    {
        Style = WpfTheme.CreateButtonStyle();
        Padding = new Thickness(0);
        MinHeight = 120;
        HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        VerticalContentAlignment = System.Windows.VerticalAlignment.Stretch;
        Background = WpfTheme.Panel;
        // Routed by hand, as on the favourite tiles, so a tile still loading is not drawn disabled.
        Click += (_, _) =>
        {
            // No Command is bound to the button, so CanExecute is checked here; open needs
            // IsReady, so clicking a tile whose property is not yet loaded does nothing.
            if (DataContext is GalleryTileViewModel viewModel && viewModel.OpenCommand.CanExecute(null))
                viewModel.OpenCommand.Execute(null);
        };

        // Each item binds Command by path, so it is disabled whenever that command's CanExecute is
        // false, as rename is until the tile is ready.
        ContextMenu = new ContextMenu();
        ContextMenu.Items.Add(MenuItem("GalleryTileControl_Open", nameof(GalleryTileViewModel.OpenCommand)));
        ContextMenu.Items.Add(MenuItem("GalleryTileControl_BEF2458059", nameof(GalleryTileViewModel.RenameCommand)));
        ContextMenu.Items.Add(MenuItem("GalleryTileControl_Delete", nameof(GalleryTileViewModel.DeleteCommand)));

        var root = new Grid { ClipToBounds = true, Background = WpfTheme.Panel };
        // The brand text shows only where no preview covers it.
        root.Children.Add(new TextBlock
        {
            Text = LocalizedText.Get("AppName"),
            Foreground = new SolidColorBrush(Color.FromRgb(80, 102, 128)),
            FontSize = 22,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        });
        // Filling the tile and aligning to the top keeps the top of the first page visible, and
        // the grid's clipping cuts off the overflow.
        var preview = new System.Windows.Controls.Image
        {
            Stretch = Stretch.UniformToFill,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };
        // Low-quality scaling gives cheaper resampling when previews are drawn smaller than their
        // bitmaps.
        RenderOptions.SetBitmapScalingMode(preview, BitmapScalingMode.LowQuality);
        preview.SetBinding(System.Windows.Controls.Image.SourceProperty, new Binding(nameof(GalleryTileViewModel.Preview)));
        root.Children.Add(preview);

        // The gradient runs from transparent at the top to a nearly opaque dark colour at the
        // bottom, so the white title stays readable over any preview.
        var gradient = new LinearGradientBrush { StartPoint = new Point(0.5, 0), EndPoint = new Point(0.5, 1) };
        gradient.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.0));
        gradient.GradientStops.Add(new GradientStop(Color.FromArgb(232, 3, 8, 16), 1.0));
        gradient.Freeze();
        // The 30-unit top margin makes the strip taller than its text, leaving room for the
        // gradient to fade in above the title.
        var text = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(16, 30, 16, 10) };
        text.Children.Add(Line(nameof(GalleryTileViewModel.Title), Brushes.White, 15, FontWeights.SemiBold));
        text.Children.Add(Line(nameof(GalleryTileViewModel.Meta), new SolidColorBrush(Color.FromRgb(177, 193, 211)), 10.5, FontWeights.Normal));
        text.Children.Add(Line(nameof(GalleryTileViewModel.StateText), new SolidColorBrush(Color.FromRgb(144, 205, 237)), 10.5, FontWeights.SemiBold));
        root.Children.Add(new Border
        {
            Background = gradient,
            VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
            Child = text,
        });
        Content = root;
    }

    private static MenuItem MenuItem(string key, string commandPath)
    {
        var item = new MenuItem { Header = LocalizedText.Get(key) };
        item.SetBinding(System.Windows.Controls.MenuItem.CommandProperty, new Binding(commandPath));
        return item;
    }

    /// <summary>
    /// Each line trims with an ellipsis instead of wrapping, so a long title cannot push the meta
    /// and state lines out of the strip.
    /// </summary>
    private static TextBlock Line(string path, Brush foreground, double fontSize, FontWeight weight)
    {
        var line = new TextBlock
        {
            Foreground = foreground,
            FontSize = fontSize,
            FontWeight = weight,
            Margin = new Thickness(0, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        line.SetBinding(TextBlock.TextProperty, new Binding(path));
        return line;
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // Sized like the favourite tiles: width at least 220 (320 when unbounded), height width /
        // 1.42 but at least 150.
        var width = double.IsInfinity(constraint.Width) ? 320 : Math.Max(220, constraint.Width);
        // Examples: a constraint of 400 gives 400 by about 282; a constraint of 200 is raised to
        // 220, giving about 155; an unbounded constraint gives 320 by about 225.
        var height = Math.Max(150, width / TileAspect);
        // The content is measured at the tile's own size, and the returned size ignores what the
        // content asks for.
        base.MeasureOverride(new Size(width, height));
        return new Size(width, height);
    }
}
