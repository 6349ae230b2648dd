using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Colours and element factories shared by the control panel, the setup guide and their dialogs,
/// so every card, paragraph and button has the same look.
/// </summary>
internal static class WpfControlPanelTheme
{
    private static readonly FontFamily UiFont = new("Yu Gothic UI");

    public static readonly Brush Window = Brush(Color.FromRgb(244, 247, 251));
    public static readonly Brush Card = Brush(Colors.White);
    public static readonly Brush H1Card = Brush(Color.FromRgb(240, 246, 255));
    public static readonly Brush Border = Brush(Color.FromRgb(220, 227, 236));
    public static readonly Brush Text = Brush(Color.FromRgb(28, 34, 43));
    public static readonly Brush Muted = Brush(Color.FromRgb(96, 108, 124));
    public static readonly Brush Accent = Brush(Color.FromRgb(0, 103, 192));
    public static readonly Brush Success = Brush(Color.FromRgb(16, 124, 65));
    public static readonly Brush Warning = Brush(Color.FromRgb(190, 88, 12));
    private static readonly Brush Danger = Brush(Color.FromRgb(196, 43, 28));

    /// <summary>
    /// A frozen brush, so it can be shared between elements and threads.
    /// </summary>
    public static SolidColorBrush Brush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// A card with its title and, when given, a description. The title and description sit in a
    /// stack that CardStack returns, so callers append their own content below them.
    /// </summary>
    public static System.Windows.Controls.Border CardPanel(string title, string? description, WpfCardLevel level = WpfCardLevel.H2)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = UiFont,
            FontSize = level == WpfCardLevel.H1 ? 20 : 16,
            FontWeight = level == WpfCardLevel.H1 ? FontWeights.Bold : FontWeights.SemiBold,
            Foreground = Text,
            TextWrapping = TextWrapping.Wrap
        });
        if (!string.IsNullOrEmpty(description))
        {
            stack.Children.Add(Paragraph(description!, false, Muted, 6, 12.3));
        }

        return new System.Windows.Controls.Border
        {
            Background = level == WpfCardLevel.H1 ? H1Card : Card,
            BorderBrush = Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(22, 18, 22, 20),
            Child = stack
        };
    }

    public static StackPanel CardStack(System.Windows.Controls.Border card) => (StackPanel)card.Child;

    /// <summary>
    /// Wrapped body text. The margin is the space above the paragraph; fontSize is the text size,
    /// and the line spacing follows from it.
    /// </summary>
    public static TextBlock Paragraph(string text, bool bold = false, Brush? color = null, double margin = 0, double fontSize = 12.3) =>
        new()
        {
            Text = text,
            FontFamily = UiFont,
            FontSize = fontSize,
            LineHeight = fontSize * 1.6,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = color ?? Text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, margin, 0, 0)
        };

    public static TextBlock SmallHeading(string text) =>
        new()
        {
            Text = text,
            FontFamily = UiFont,
            FontSize = 13.3,
            FontWeight = FontWeights.Bold,
            Foreground = Text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        };

    /// <summary>
    /// A rounded badge; a null foreground uses the body text colour.
    /// </summary>
    public static System.Windows.Controls.Border Status(string text, Brush? foreground, Brush background) =>
        new()
        {
            Background = background,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12, 4, 12, 5),
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = text,
                FontFamily = UiFont,
                FontSize = 12.3,
                FontWeight = FontWeights.SemiBold,
                Foreground = foreground ?? Text,
                TextWrapping = TextWrapping.Wrap
            }
        };

    /// <summary>
    /// A left-aligned button; primary is filled with the accent colour and danger with red. A width
    /// of NaN lets the button size to its text, any other width is its minimum.
    /// </summary>
    public static Button Button(string text, bool primary = false, bool danger = false, double width = double.NaN)
    {
        var button = new Button
        {
            Content = text,
            FontFamily = UiFont,
            FontSize = 13,
            FontWeight = primary || danger ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = primary || danger ? Brushes.White : Text,
            Background = primary ? Accent : danger ? Danger : Card,
            BorderBrush = primary ? Accent : danger ? Danger : Border,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(16, 7, 16, 7),
            MinHeight = 36,
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = Cursors.Hand
        };
        if (!double.IsNaN(width))
        {
            button.MinWidth = width;
        }

        return button;
    }

    /// <summary>
    /// Loads an image from a folder beside the executable, as the setup guide does; a maximum left
    /// out leaves that side unbounded. A missing or unreadable file gives null, and every caller
    /// skips the element.
    /// </summary>
    public static Image? LoadImage(string folder, string fileName, double? maximumWidth = null, double? maximumHeight = null) =>
        WpfSetupGuideView.CreateImageElement(folder, fileName, maximumWidth ?? double.PositiveInfinity, maximumHeight ?? double.PositiveInfinity);

    /// <summary>
    /// A screenshot with rounded corners and a soft shadow, or null when the image is missing.
    /// </summary>
    public static FrameworkElement? Screenshot(string folder, string fileName)
    {
        var image = LoadImage(folder, fileName, 560, 360);
        if (image is null)
        {
            return null;
        }

        return Framed(image, ShowcaseImageStyle.RoundedShadow, new Thickness(0, 12, 0, 0));
    }

    /// <summary>
    /// A flat button showing an image (such as a store badge), or null when the image is missing.
    /// </summary>
    public static Button? ImageButton(string folder, string fileName, double width, Action onClick)
    {
        var image = LoadImage(folder, fileName, width);
        if (image is null)
        {
            return null;
        }

        var button = new Button
        {
            Content = image,
            Width = width,
            Padding = new Thickness(0),
            Margin = new Thickness(0, 12, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = Cursors.Hand
        };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// A caption over two framed images side by side; a missing image leaves its half empty.
    /// </summary>
    public static UIElement FeatureShowcase(string caption, ShowcaseImageSpec first, ShowcaseImageSpec second)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        panel.Children.Add(SmallHeading(caption));
        var row = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var column = 0;
        foreach (var spec in new[] { first, second })
        {
            var image = LoadImage(spec.Folder, spec.FileName, 200, 260);
            if (image is not null)
            {
                var framed = Framed(image, spec.Style, new Thickness(0));
                framed.HorizontalAlignment = HorizontalAlignment.Center;
                framed.VerticalAlignment = spec.CenterVertically ? VerticalAlignment.Center : VerticalAlignment.Top;
                Grid.SetColumn(framed, column);
                row.Children.Add(framed);
            }
            column += 2;
        }
        panel.Children.Add(row);
        return panel;
    }

    /// <summary>
    /// One of the Material navigation icons drawn by MaterialNavIconRenderer at twice the size, so
    /// it stays sharp at 200% scaling, in the brush's colour.
    /// </summary>
    public static FrameworkElement WpfMaterialIcon(MaterialNavIcon icon, Brush brush, double size)
    {
        var color = brush is SolidColorBrush solid ? solid.Color : Colors.Black;
        var pixels = Math.Max(1, (int)Math.Ceiling(size * 2));
        using var bitmap = new System.Drawing.Bitmap(pixels, pixels);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            MaterialNavIconRenderer.Draw(
                graphics,
                icon,
                new System.Drawing.Rectangle(0, 0, pixels, pixels),
                System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B));
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
        stream.Position = 0;
        var source = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        source.Freeze();
        return new Image
        {
            Source = source,
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static FrameworkElement Framed(Image image, ShowcaseImageStyle style, Thickness margin)
    {
        var shadow = new DropShadowEffect
        {
            Color = Colors.Black,
            BlurRadius = 14,
            ShadowDepth = 2,
            Direction = 270,
            Opacity = 0.16
        };
        switch (style)
        {
            case ShowcaseImageStyle.PlainShadow:
                image.Margin = margin;
                image.Effect = shadow;
                return image;
            case ShowcaseImageStyle.RoundedShadow:
                return new System.Windows.Controls.Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = Card,
                    Margin = margin,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Effect = shadow,
                    Child = new System.Windows.Controls.Border
                    {
                        CornerRadius = new CornerRadius(10),
                        ClipToBounds = true,
                        Child = image
                    }
                };
            case ShowcaseImageStyle.TabletFramedShadow:
                var bezel = Brush(Color.FromRgb(64, 68, 76));
                return new System.Windows.Controls.Border
                {
                    Background = bezel,
                    BorderBrush = bezel,
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(6),
                    Margin = margin,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Effect = shadow,
                    Child = image
                };
            default:
                image.Margin = margin;
                return image;
        }
    }
}
