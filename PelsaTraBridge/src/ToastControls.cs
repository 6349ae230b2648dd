/*
 * Custom WinForms controls for a toast window: a label that draws its text on one or two lines
 * with end ellipsis, a table layout panel with double buffering, a round icon button with hover
 * and active highlights, and a thin progress bar. Each control turns on user painting and double
 * buffering, and each property setter calls Invalidate only when the stored value actually
 * changes. The label measures text with TextRenderer. RequiresTwoLines lets a caller decide
 * whether to set UseTwoLines, and OnPaint then either ellipsizes the whole text or splits it and
 * ellipsizes each half.
 */
using System;
using System.Text.Json;
using System.Windows.Forms;
using System.Drawing;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Paints Text itself instead of relying on the base control; the vertical part of TextAlign is
/// ignored and each line is vertically centred in its own rectangle.
/// </summary>
internal sealed class TwoLineEllipsisLabel : Control
{
    private bool _useTwoLines;

    public ContentAlignment TextAlign { get; set; } = ContentAlignment.MiddleLeft;
    public Padding VisualInset { get; set; } = Padding.Empty;
    /// <summary>
    /// Read only in two-line painting, as a minimum height for the pair of lines; when it exceeds
    /// the measured line height the first line moves down by half the difference, e.g. reference 30
    /// and line height 20 give a first-line top of bounds.Top + 5.
    /// </summary>
    public int LogicalSingleLineReferenceHeight { get; set; } = 1;

    public TwoLineEllipsisLabel()
    {
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.SupportsTransparentBackColor |
            ControlStyles.UserPaint,
            true);

        DoubleBuffered = true;
    }

    public bool UseTwoLines
    {
        get => _useTwoLines;
        set
        {
            if (_useTwoLines == value)
            {
                return;
            }

            _useTwoLines = value;
            Invalidate();
        }
    }

    /// <summary>
    /// Null or empty text never needs two lines, and any CR or LF always does, whatever the width.
    /// Otherwise the unpadded single-line width is compared with the width left after the
    /// horizontal inset, floored at 1: availableWidth 200 with insets 8 and 8 leaves 184, so text
    /// measuring 190 returns true.
    /// </summary>
    public bool RequiresTwoLines(string? text, int availableWidth)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        if (text.Contains('\n') || text.Contains('\r'))
        {
            return true;
        }

        var usableWidth = Math.Max(1, availableWidth - VisualInset.Horizontal);
        var measuredWidth = MeasureSingleLineWidth(text);

        return measuredWidth > usableWidth;
    }

    /// <summary>
    /// The vertical step between the tops of the two lines. It falls back to 96 DPI when DeviceDpi
    /// reports zero or less, and rounds the font height up with a minimum of 1.
    /// </summary>
    public int GetLineAdvanceHeight()
    {
        var effectiveDpi = WindowSizing.DeviceDpi(this) > 0
            ? WindowSizing.DeviceDpi(this)
            : 96;

        return Math.Max(1, (int)Math.Ceiling(Font.GetHeight(effectiveDpi)));
    }

    /// <summary>
    /// OnPaint draws the text, so a text change must trigger a repaint.
    /// </summary>
    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        if (!_useTwoLines)
        {
            DrawSingleLine(e.Graphics, Text ?? string.Empty, GetVisualBounds(), useEllipsis: true);
            return;
        }

        var bounds = GetVisualBounds();

        var (firstLine, secondLine) = SplitIntoTwoLines(
            Text ?? string.Empty,
            Math.Max(1, bounds.Width));

        // "Ag" measures the height of one rendered line including ascender and descender; each
        // line is drawn this tall, while their spacing comes from GetLineAdvanceHeight instead.
        var actualLineHeight = TextRenderer.MeasureText(
            e.Graphics,
            "Ag",
            Font,
            new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix).Height;

        actualLineHeight = Math.Max(1, actualLineHeight);

        var advanceHeight = GetLineAdvanceHeight();
        var clusterHeight = Math.Max(actualLineHeight, LogicalSingleLineReferenceHeight);

        var clusterTop = bounds.Top + Math.Max(0, (clusterHeight - actualLineHeight) / 2);

        var firstBounds = new Rectangle(
            bounds.Left,
            clusterTop,
            bounds.Width,
            actualLineHeight);

        var secondBounds = new Rectangle(
            bounds.Left,
            clusterTop + advanceHeight,
            bounds.Width,
            actualLineHeight);

        DrawSingleLine(e.Graphics, firstLine, firstBounds, useEllipsis: true);
        DrawSingleLine(e.Graphics, secondLine, secondBounds, useEllipsis: true);
    }

    /// <summary>
    /// Clamps each inset so the rectangle stays at least 1 pixel wide and tall: left and top are
    /// capped at size minus 1, right and bottom at whatever remains minus 1. A 100-wide control
    /// with a left inset of 150 gives left 99, right 0, width 1.
    /// </summary>
    private Rectangle GetVisualBounds()
    {
        var left = Math.Clamp(
            VisualInset.Left,
            0,
            Math.Max(0, ClientSize.Width - 1));

        var top = Math.Clamp(
            VisualInset.Top,
            0,
            Math.Max(0, ClientSize.Height - 1));

        var right = Math.Clamp(
            VisualInset.Right,
            0,
            Math.Max(0, ClientSize.Width - left - 1));

        var bottom = Math.Clamp(
            VisualInset.Bottom,
            0,
            Math.Max(0, ClientSize.Height - top - 1));

        return new Rectangle(
            left,
            top,
            Math.Max(1, ClientSize.Width - left - right),
            Math.Max(1, ClientSize.Height - top - bottom));
    }

    /// <summary>
    /// Converts CRLF and lone CR to LF and trims the text first. When the text contains a break,
    /// everything before the first LF is line one and every later LF becomes a space, so line two
    /// stays a single line. Without a break, the longest prefix that fits is found and then moved
    /// back to a nicer break point.
    /// </summary>
    private (string FirstLine, string SecondLine) SplitIntoTwoLines(
        string text,
        int availableWidth)
    {
        var normalized = text
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Trim();

        if (normalized.Length == 0)
        {
            return (string.Empty, string.Empty);
        }

        var manualBreakIndex = normalized.IndexOf('\n');

        if (manualBreakIndex >= 0)
        {
            var first = normalized[..manualBreakIndex]
                .TrimEnd();

            var second = normalized[(manualBreakIndex + 1)..]
                .Replace('\n', ' ')
                .TrimStart();

            return (first, second);
        }

        // Binary search over prefix length, relying on prefix width growing with length. The
        // result starts at 1, so line one keeps at least one character even when nothing fits,
        // e.g. if prefixes of up to 6 of 10 characters fit, the result is 6.
        var low = 1;
        var high = normalized.Length;
        var maximumFirstLineLength = 1;

        while (low <= high)
        {
            var middle = low + ((high - low) / 2);

            var candidate = normalized[..middle];
            var candidateWidth = MeasureSingleLineWidth(candidate);

            if (candidateWidth <= availableWidth)
            {
                maximumFirstLineLength = middle;
                low = middle + 1;
            }
            else
            {
                high = middle - 1;
            }
        }

        maximumFirstLineLength = Math.Clamp(
            maximumFirstLineLength,
            1,
            normalized.Length);

        var preferredBreakIndex = FindPreferredBreak(
            normalized,
            maximumFirstLineLength);

        if (preferredBreakIndex > 0)
        {
            maximumFirstLineLength = preferredBreakIndex;
        }

        // Whitespace on both sides of the break is trimmed. Line two is never measured, so any
        // overflow is cut by the ellipsis when it is drawn.
        var safeFirstLine = normalized[..maximumFirstLineLength]
            .TrimEnd();

        var secondLine = normalized[maximumFirstLineLength..]
            .TrimStart();

        return (safeFirstLine, secondLine);
    }

    /// <summary>
    /// Scans backward from the last character of the fitting prefix down to half its length. A
    /// whitespace character breaks before itself, so it starts line two and is trimmed away. A
    /// hyphen, slash, backslash or the listed CJK punctuation breaks after itself and stays on line
    /// one. For "print job-queue ready" with maximumLength 12, the scan covers indexes 11 to 6,
    /// finds '-' at 9, and returns 10, giving "print job-". With no break character found,
    /// maximumLength is returned unchanged.
    /// </summary>
    private static int FindPreferredBreak(
        string text,
        int maximumLength)
    {
        var minimumUsefulLength = Math.Max(1, maximumLength / 2);

        for (var index = maximumLength - 1;
             index >= minimumUsefulLength;
             index--)
        {
            var character = text[index];

            if (!char.IsWhiteSpace(character) &&
                character is not
                ('-' or '/' or '\\' or '、' or '。' or '・'))
            {
                continue;
            }

            return char.IsWhiteSpace(character)
                ? index
                : index + 1;
        }

        return maximumLength;
    }

    /// <summary>
    /// Uses the same NoPadding and NoPrefix flags as DrawSingleLine, so measured widths match drawn
    /// text and '&amp;' is not treated as a mnemonic marker.
    /// </summary>
    private int MeasureSingleLineWidth(string text)
    {
        return TextRenderer.MeasureText(
            text,
            Font,
            new Size(int.MaxValue, int.MaxValue),
            TextFormatFlags.SingleLine |
            TextFormatFlags.NoPadding |
            TextFormatFlags.NoPrefix).Width;
    }

    /// <summary>
    /// Only the column of TextAlign is used, mapped to centre, right or left flags.
    /// PreserveGraphicsClipping keeps drawing inside the current clip region, and EndEllipsis
    /// shortens text that overflows bounds.Width.
    /// </summary>
    private void DrawSingleLine(
        Graphics graphics,
        string text,
        Rectangle bounds,
        bool useEllipsis)
    {
        var flags =
            TextFormatFlags.VerticalCenter |
            TextFormatFlags.NoPadding |
            TextFormatFlags.NoPrefix |
            TextFormatFlags.SingleLine |
            TextFormatFlags.PreserveGraphicsClipping;

        if (useEllipsis)
        {
            flags |= TextFormatFlags.EndEllipsis;
        }

        flags |= TextAlign switch
        {
            ContentAlignment.TopCenter or
            ContentAlignment.MiddleCenter or
            ContentAlignment.BottomCenter
                => TextFormatFlags.HorizontalCenter,

            ContentAlignment.TopRight or
            ContentAlignment.MiddleRight or
            ContentAlignment.BottomRight
                => TextFormatFlags.Right,

            _ => TextFormatFlags.Left
        };

        TextRenderer.DrawText(
            graphics,
            text,
            Font,
            bounds,
            ForeColor,
            flags);
    }
}

/// <summary>
/// ResizeRedraw repaints the whole panel on every resize, not just the newly exposed area.
/// </summary>
internal sealed class DoubleBufferedTableLayoutPanel : TableLayoutPanel
{
    public DoubleBufferedTableLayoutPanel()
    {
        SetStyle(
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.UserPaint |
            ControlStyles.SupportsTransparentBackColor,
            true);

        DoubleBuffered = true;
        ResizeRedraw = true;
    }
}

/// <summary>
/// Draws itself in three layers: it clears to a fixed background, fills an ellipse when hovered or
/// active (active colour wins when both are set), then draws the glyph through
/// MaterialNavIconRenderer in an inset rectangle with an active or normal foreground colour.
/// </summary>
internal sealed class ToastIconButton : Button
{
    private readonly MaterialNavIcon _icon;
    private readonly int _glyphInset;
    private readonly int _hoverInset;
    private bool _hovered;
    private bool _isActive;

    public ToastIconButton(
        MaterialNavIcon icon,
        int glyphInset,
        int hoverInset)
    {
        _icon = icon;
        // Insets are floored at 1 here and capped again in OnPaint relative to the current size.
        _glyphInset = Math.Max(1, glyphInset);
        _hoverInset = Math.Max(1, hoverInset);

        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.SupportsTransparentBackColor,
            true);

        BackColor = Color.Transparent;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        TabStop = false;
        Cursor = Cursors.Hand;
    }

    public bool IsActive
    {
        get => _isActive;
        set
        {
            if (_isActive == value)
            {
                return;
            }

            _isActive = value;
            Invalidate();
        }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        _hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        _hovered = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode =
            System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        e.Graphics.Clear(Color.FromArgb(31, 43, 59));

        if (_hovered || _isActive)
        {
            using var fill = new SolidBrush(
                _isActive
                    ? Color.FromArgb(48, 104, 148)
                    : Color.FromArgb(52, 67, 85));

            var diameter = Math.Max(1, Math.Min(Width, Height));

            // Caps the hover inset at a quarter of (smaller side minus 4) so small buttons keep a
            // visible circle: a 24x24 button with hoverInset 10 uses 5, filling an ellipse at 5,5
            // sized 14x14. Width and height are used separately, so a non-square button gets an
            // oval.
            var usableHoverInset =
                Math.Min(
                    Math.Max(1, _hoverInset),
                    Math.Max(1, (diameter - 4) / 4));

            var bounds = new Rectangle(
                usableHoverInset,
                usableHoverInset,
                Math.Max(1, Width - usableHoverInset * 2),
                Math.Max(1, Height - usableHoverInset * 2));

            e.Graphics.FillEllipse(
                fill,
                bounds);
        }

        var foreground = _isActive
            ? Color.FromArgb(169, 220, 255)
            : Color.FromArgb(226, 235, 244);

        var iconDiameter = Math.Max(1, Math.Min(Width, Height));

        // Caps the glyph inset the same way, but with 8 subtracted: on a 24x24 button the cap is
        // 4, giving a 16x16 glyph rectangle at 4,4, and that rectangle is never smaller than 4x4.
        var maximumGlyphInset = Math.Max(
            1,
            (iconDiameter - 8) / 4);

        var usableGlyphInset = Math.Min(
            Math.Max(1, _glyphInset),
            maximumGlyphInset);

        MaterialNavIconRenderer.Draw(
            e.Graphics,
            _icon,
            new Rectangle(
                usableGlyphInset,
                usableGlyphInset,
                Math.Max(4, Width - usableGlyphInset * 2),
                Math.Max(4, Height - usableGlyphInset * 2)),
            foreground);
    }
}

/// <summary>
/// A bar drawn along the top of its area, starting at the top inset: a track across the full width
/// between the horizontal insets, filled from the left in proportion to Value, with the fill colour
/// chosen by IsError.
/// </summary>
internal sealed class ToastProgressIndicator : Control
{
    private int _value;
    private bool _isError;
    private int _barHeight = 1;

    /// <summary>
    /// Floored at 1 here; at paint time it is further capped to the height left below the top
    /// inset.
    /// </summary>
    public int BarHeight
    {
        get => _barHeight;
        set
        {
            var usableValue = Math.Max(1, value);

            if (_barHeight == usableValue)
            {
                return;
            }

            _barHeight = usableValue;
            Invalidate();
        }
    }

    public Padding VisualInset { get; set; } = Padding.Empty;

    public ToastProgressIndicator()
    {
        SetStyle(
            ControlStyles.UserPaint |
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.SupportsTransparentBackColor,
            true);

        BackColor = Color.Transparent;
        MinimumSize = new Size(1, 1);
    }

    public int Value
    {
        get => _value;
        set
        {
            // Stores a percentage: 150 becomes 100 and -5 becomes 0, so the fill never exceeds the
            // track.
            var normalized = Math.Clamp(value, 0, 100);
            if (_value == normalized)
            {
                return;
            }

            _value = normalized;
            Invalidate();
        }
    }

    public bool IsError
    {
        get => _isError;
        set
        {
            if (_isError == value)
            {
                return;
            }

            _isError = value;
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);

        e.Graphics.SmoothingMode =
            System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        var left = Math.Min(
            ClientSize.Width - 1,
            Math.Max(0, VisualInset.Left));

        // rightLimit is at least 1, and a left inset that reaches it leaves a zero-width track,
        // which the check below skips.
        var rightLimit = Math.Max(
            1,
            ClientSize.Width - Math.Max(0, VisualInset.Right));

        var top = Math.Min(
            ClientSize.Height - 1,
            Math.Max(0, VisualInset.Top));

        var availableHeight = Math.Max(
            1,
            ClientSize.Height - top);

        var usableBarHeight = Math.Min(
            Math.Max(1, BarHeight),
            availableHeight);

        var trackBounds = new Rectangle(
            left,
            top,
            Math.Max(0, rightLimit - left),
            usableBarHeight);

        if (trackBounds.Width <= 0 || trackBounds.Height <= 0)
        {
            return;
        }

        using var trackBrush = new SolidBrush(
            Color.FromArgb(65, 81, 100));

        e.Graphics.FillRectangle(trackBrush, trackBounds);

        // The integer product is divided as a double and rounded: width 200 at 37 percent gives
        // 74, while width 40 at 1 percent rounds 0.4 down to 0 and draws only the track.
        var fillWidth = (int)Math.Round(
            trackBounds.Width * _value / 100d);

        if (fillWidth <= 0)
        {
            return;
        }

        using var fillBrush = new SolidBrush(
            _isError
                ? Color.FromArgb(238, 128, 128)
                : Color.FromArgb(99, 183, 235));

        e.Graphics.FillRectangle(
            fillBrush,
            new Rectangle(
                trackBounds.Left,
                trackBounds.Top,
                fillWidth,
                trackBounds.Height));
    }
}
