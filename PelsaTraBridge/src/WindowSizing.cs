using System;
using System.Drawing;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Resolves stable client sizes for the fixed-pixel WinForms dialogs.
/// </summary>
internal static class WindowSizing
{
    private const string ReferenceFontFamily = "Yu Gothic UI";
    private const float ReferenceFontPointSize = 10F;
    private const float ReferenceDpi = 96F;

    [DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    /// <summary>
    /// Identifies one dialog sizing profile while keeping all WinForms geometry together.
    /// </summary>
    internal enum Kind
    {
        /// <summary>
        /// Represents the installer window profile.
        /// </summary>
        Installer,

        /// <summary>
        /// Represents the control panel window profile.
        /// </summary>
        ControlPanel,

        /// <summary>
        /// Represents the Apple sign-in window profile.
        /// </summary>
        AppleSignIn,

        /// <summary>
        /// Represents the token exchange window profile.
        /// </summary>
        AccessTokenExchange,

        /// <summary>
        /// Represents a transient desktop notice profile.
        /// </summary>
        Toast,
        /// <summary>
        /// Represents a focused single-control dialog.
        /// </summary>
        CompactDialog,
    }

    /// <summary>
    /// The complete dialog profile defines both its ideal size and its resize lower bound.
    /// </summary>
    private static Profile GetProfile(Kind kind)
    {
        // Each profile holds the preferred width in full-width characters, the preferred height in
        // lines, the minimum width, the minimum height, and the edge margin in lines. The edge
        // margin is kept on every side of the working area. Each minimum should stay at or below
        // its preferred value.
        return kind switch
        {
            Kind.Installer => new Profile(88F, 38F, 68F, 28F, 1.5F),
            Kind.ControlPanel => new Profile(116F, 40F, 104F, 30F, 1.5F),
            Kind.AppleSignIn => new Profile(56F, 17F, 50F, 15F, 1F),
            Kind.AccessTokenExchange => new Profile(48F, 11F, 40F, 9F, 1F),
            Kind.Toast => new Profile(29F, 7F, 27F, 6.6F, 0.55F),
            Kind.CompactDialog => new Profile(31F, 10F, 28F, 9F, 1F),
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null),
        };
    }

    /// <summary>
    /// Derives the desktop notice geometry from font measurements at the current system scale.
    /// </summary>
    public static ToastGeometry ResolveToastGeometry(Screen? screen = null)
    {
        // If no screen is passed, the primary screen is used. If that is null, the monitor under
        // the cursor is used instead.
        var target = screen
            ?? Screen.PrimaryScreen
            ?? Screen.FromPoint(Cursor.Position);
        var dpi = ResolveSystemDpiWithoutControl();
        using var font = new Font(ReferenceFontFamily, 9.5F, FontStyle.Regular, GraphicsUnit.Point);
        // One em in pixels is points × DPI / 72. For example, 9.5 pt at 144 DPI is 19 px. This is
        // a font-size estimate, not a measured glyph width.
        var emWidth = MathF.Max(
            1F,
            font.SizeInPoints * dpi / 72F);
        var lineHeight = MathF.Max(1F, font.GetHeight(dpi));
        var actionSize = Math.Max(
            1,
            (int)Math.Round(lineHeight * 1.55F));
        // The maximum toast size leaves 0.4 line of margin on each side of the working area. This
        // matches screenMargin below.
        var maximumSize = new Size(
            Math.Max(1, target.WorkingArea.Width - (int)Math.Round(lineHeight * 0.4F * 2)),
            Math.Max(1, target.WorkingArea.Height - (int)Math.Round(lineHeight * 0.4F * 2)));

        // Negative counts are treated as zero, and every result is at least 1 px. A zero-sized
        // inset can therefore never occur.
        int Characters(float count) => Math.Max(1, (int)Math.Round(emWidth * Math.Max(0F, count)));
        int Lines(float count) => Math.Max(1, (int)Math.Round(lineHeight * Math.Max(0F, count)));

        var outerPadding = new Padding(
            Characters(0.66F),
            Lines(0.24F),
            Characters(0.66F),
            Lines(0.40F));
        // These ratios are separate copies of the per-control Resolve helpers below, and some of
        // them differ: for example, the bottom padding is 0.40 here and 0.30 there, and the
        // message row is 1.38 here and 1.18 there. Changing one set does not change the other.
        var preferredSize = new Size(Characters(27F), Lines(8.50F));
        var minimumSize = new Size(Characters(25.50F), Lines(7.90F));
        var titleSingleLineHeight = Lines(1.22F);
        var titleTwoLineHeight = Lines(2.25F);
        var interRowGap = Lines(0.10F);
        var messageRowHeight = Lines(1.38F);
        var progressRowHeight = Lines(0.40F);
        var progressBarHeight = Lines(0.20F);
        var screenMargin = Lines(0.40F);
        var cornerRadius = Lines(0.42F);
        var iconGlyphInset = Lines(0.20F);
        var iconHoverInset = Lines(0.08F);
        var textMargin = new Padding(Characters(0.10F), 0, Characters(0.10F), 0);
        var progressMargin = new Padding(Characters(0.10F), Lines(0.05F), Characters(0.10F), Lines(0.20F));
        var visualContentInset = new Padding(
            Characters(0.66F),
            Lines(0.18F),
            Characters(0.66F),
            Lines(0.10F));
        var visualProgressInset = new Padding(
            Characters(0.66F),
            Lines(0.06F),
            Characters(0.66F),
            Lines(0.06F));
        var clientSize = new Size(
            ClampPreferred(preferredSize.Width, minimumSize.Width, maximumSize.Width),
            ClampPreferred(preferredSize.Height, minimumSize.Height, maximumSize.Height));
        return new ToastGeometry(
            clientSize,
            outerPadding,
            actionSize,
            titleSingleLineHeight,
            titleTwoLineHeight,
            interRowGap,
            messageRowHeight,
            progressRowHeight,
            progressBarHeight,
            screenMargin,
            cornerRadius,
            iconGlyphInset,
            iconHoverInset,
            textMargin,
            progressMargin,
            visualContentInset,
            visualProgressInset,
            Characters(0.2F));
    }

    /// <summary>
    /// Reads the system DPI without needing a control. This lets toast geometry be computed before
    /// any window exists. A zero result, or a failure of the native call, falls back to 96.
    /// </summary>
    private static float ResolveSystemDpiWithoutControl()
    {
        try
        {
            var systemDpi = GetDpiForSystem();
            if (systemDpi > 0)
            {
                return systemDpi;
            }
        }
        catch
        {
        }

        return ReferenceDpi;
    }

    /// <summary>
    /// Resolves the default client size from text measurements.
    /// The profile's character and line counts determine the size.
    /// </summary>
    public static Size ResolveClientSize(Form form, Kind kind, Screen? screen = null)
    {
        ArgumentNullException.ThrowIfNull(form);
        var profile = GetProfile(kind);
        var metrics = MeasureTextUnits(form);
        var target = screen ?? ResolveScreen(form);
        var workingArea = target.WorkingArea;
        var preferred = new Size(
            Math.Max(1, (int)Math.Round(metrics.FullWidthCharacterWidth * profile.WidthCharacters)),
            Math.Max(1, (int)Math.Round(metrics.LineHeight * profile.HeightLines)));
        var minimum = new Size(
            Math.Max(1, (int)Math.Round(metrics.FullWidthCharacterWidth * profile.MinimumWidthCharacters)),
            Math.Max(1, (int)Math.Round(metrics.LineHeight * profile.MinimumHeightLines)));
        var edgeMargin = Math.Max(
            1,
            (int)Math.Round(metrics.LineHeight * profile.EdgeMarginLines));
        // The maximum is the working area less one edge margin on each side. For example, a height
        // of 1040 px with a 30 px margin gives a maximum of 980 px.
        var maximum = new Size(
            Math.Max(1, workingArea.Width - (edgeMargin * 2)),
            Math.Max(1, workingArea.Height - (edgeMargin * 2)));
        return new Size(
            ClampPreferred(preferred.Width, minimum.Width, maximum.Width),
            ClampPreferred(preferred.Height, minimum.Height, maximum.Height));
    }

    /// <summary>
    /// Measures all sizing units from one effective control DPI and the selected text font.
    /// </summary>
    public static TextMetrics MeasureTextUnits(Control control)
    {
        ArgumentNullException.ThrowIfNull(control);
        return MeasureTextUnits(
            control.Font ?? SystemFonts.MessageBoxFont,
            ResolveDpi(control));
    }

    /// <summary>
    /// Resolves the vertical layout scale of one font at one DPI.
    /// </summary>
    public static float ResolveLayoutScale(Font font, float dpi)
    {
        ArgumentNullException.ThrowIfNull(font);
        return MeasureTextUnits(font, dpi).HeightScale;
    }

    /// <summary>
    /// Converts a horizontal reference value from the fixed-pixel design coordinate to one form DPI.
    /// </summary>
    public static int ScaleX(Control control, float logicalPixels)
    {
        var metrics = MeasureTextUnits(control);
        return Math.Max(0, (int)Math.Round(
            Math.Max(0F, logicalPixels) * metrics.WidthScale));
    }

    /// <summary>
    /// Converts a vertical reference value from the fixed-pixel design coordinate to one form DPI.
    /// </summary>
    public static int ScaleY(Control control, float logicalPixels)
    {
        var metrics = MeasureTextUnits(control);
        return Math.Max(0, (int)Math.Round(
            Math.Max(0F, logicalPixels) * metrics.HeightScale));
    }

    /// <summary>
    /// Converts a vertical reference value and preserves older callers that resized form heights only.
    /// </summary>
    public static int Scale(Control control, float logicalPixels)
    {
        // This routes to the vertical scale only, because its callers pass heights.
        return ScaleY(control, logicalPixels);
    }

    /// <summary>
    /// Converts a two-dimensional fixed pixel design value to the current form coordinate.
    /// </summary>
    public static Size ScaleSize(Control control, float logicalWidth, float logicalHeight)
    {
        return new Size(
            ScaleX(control, logicalWidth),
            ScaleY(control, logicalHeight));
    }

    /// <summary>
    /// Converts a component padding independently on each axis at one current DPI.
    /// </summary>
    public static Padding ScalePadding(Control control, float left, float top, float right, float bottom)
    {
        return new Padding(
            ScaleX(control, left),
            ScaleY(control, top),
            ScaleX(control, right),
            ScaleY(control, bottom));
    }

    /// <summary>
    /// Converts a symmetric component padding at one current DPI.
    /// </summary>
    public static Padding ScalePadding(Control control, float all)
    {
        return ScalePadding(control, all, all, all, all);
    }

    /// <summary>
    /// Resolves a preserved raster target size from its same-image pair.
    /// Width is the leading axis and height is derived from its own source ratio.
    /// </summary>
    public static Size ResolveAspectFitSize(
        int availableWidth,
        Size sourceSize,
        int preferredMaximumWidth = int.MaxValue,
        int preferredMaximumHeight = int.MaxValue)
    {
        // When the source size has no area, the aspect ratio is undefined. A 1 px high strip at
        // the available width is returned instead.
        if (sourceSize.Width <= 0 || sourceSize.Height <= 0)
        {
            return new Size(Math.Max(1, availableWidth), 1);
        }

        var width = Math.Max(1, availableWidth);
        // int.MaxValue and non-positive values both mean that no preferred limit is set.
        if (preferredMaximumWidth > 0 && preferredMaximumWidth < int.MaxValue)
        {
            width = Math.Min(width, preferredMaximumWidth);
        }

        var ratio = (double)sourceSize.Width / sourceSize.Height;
        if (preferredMaximumHeight > 0 && preferredMaximumHeight < int.MaxValue)
        {
            // The height limit becomes a width limit through the aspect ratio. For example, a 4:3
            // source with a 300 px height limit allows at most 400 px of width.
            var maximumWidthForHeight = Math.Max(1, (int)Math.Floor(preferredMaximumHeight * ratio));
            width = Math.Min(width, maximumWidthForHeight);
        }

        width = Math.Max(1, width);
        // Height is derived from the final width rather than clamped on its own, which keeps the
        // source ratio. Rounding can exceed the height limit by 1 px.
        var height = Math.Max(1, (int)Math.Round(width / ratio));
        return new Size(width, height);
    }

    /// <summary>
    /// Resolves the fixed toast close-button square from the line height.
    /// </summary>
    public static int ResolveToastActionButtonSize(Control control)
    {
        return Lines(control, 1.55F);
    }
    /// <summary>
    /// Resolves the fixed notice title height for its bold single-line measurement.
    /// </summary>
    public static int ResolveToastTitleSingleLineHeight(Control control)
    {
        return Lines(control, 1.22F);
    }

    /// <summary>
    /// Resolves the fixed notice title height reserved for two bold text lines.
    /// </summary>
    public static int ResolveToastTitleTwoLineHeight(Control control)
    {
        return Lines(control, 2.25F);
    }

    /// <summary>
    /// Resolves the fixed vertical gap between the notice title and message.
    /// </summary>
    public static int ResolveToastInterRowGap(Control control)
    {
        return Lines(control, 0.10F);
    }

    /// <summary>
    /// Resolves the fixed message row reserved inside the notice surface.
    /// </summary>
    public static int ResolveToastMessageRowHeight(Control control)
    {
        return Lines(control, 1.18F);
    }

    /// <summary>
    /// Resolves the fixed progress row reserved below the notice body.
    /// </summary>
    public static int ResolveToastProgressRowHeight(Control control)
    {
        return Lines(control, 0.30F);
    }

    /// <summary>
    /// Resolves the fixed distance from the notice to the bottom-right working-area corner.
    /// </summary>
    public static int ResolveToastScreenMargin(Control control)
    {
        return Lines(control, 0.40F);
    }

    /// <summary>
    /// Resolves the fixed notice corner radius.
    /// </summary>
    public static int ResolveToastCornerRadius(Control control)
    {
        return Lines(control, 0.42F);
    }

    /// <summary>
    /// Resolves the fixed glyph inset inside the secondary action control.
    /// </summary>
    public static int ResolveToastIconGlyphInset(Control control)
    {
        return Lines(control, 0.20F);
    }

    /// <summary>
    /// Resolves the fixed hover surface inset inside the secondary action control.
    /// </summary>
    public static int ResolveToastIconHoverInset(Control control)
    {
        return Lines(control, 0.08F);
    }

    /// <summary>
    /// Resolves the complete fixed notice padding from line height and character width.
    /// </summary>
    public static Padding ResolveToastOuterPadding(Control control)
    {
        return new Padding(
            Characters(control, 0.66F),
            Lines(control, 0.24F),
            Characters(control, 0.66F),
            Lines(control, 0.30F));
    }

    /// <summary>
    /// Resolves the complete fixed title and message control margin.
    /// </summary>
    public static Padding ResolveToastTextMargin(Control control)
    {
        var horizontal = Characters(control, 0.10F);
        return new Padding(horizontal, 0, horizontal, 0);
    }

    /// <summary>
    /// Resolves the complete fixed progress control margin.
    /// </summary>
    public static Padding ResolveToastProgressMargin(Control control)
    {
        var horizontal = Characters(control, 0.10F);
        var vertical = Lines(control, 0.05F);
        return new Padding(horizontal, vertical, horizontal, vertical);
    }

    /// <summary>
    /// Resolves the fixed inner visual content bounds of the scaled notice.
    /// </summary>
    public static Padding ResolveToastVisualContentInset(Control control)
    {
        return new Padding(
            Characters(control, 0.66F),
            Lines(control, 0.12F),
            Characters(control, 0.66F),
            Lines(control, 0.12F));
    }

    /// <summary>
    /// Resolves the fixed inner visual progress-strip bounds of the scaled notice.
    /// </summary>
    public static Padding ResolveToastVisualProgressInset(Control control)
    {
        return new Padding(
            Characters(control, 0.66F),
            Lines(control, 0.06F),
            Characters(control, 0.66F),
            Lines(control, 0.06F));
    }

    /// <summary>
    /// Each call re-measures the font, so code that sizes many values can call MeasureTextUnits
    /// once and reuse the result.
    /// </summary>
    public static int Characters(Control control, float fullWidthCharacters)
    {
        var metrics = MeasureTextUnits(control);
        return Math.Max(1, (int)Math.Round(
            metrics.FullWidthCharacterWidth * Math.Max(0F, fullWidthCharacters)));
    }

    public static int Lines(Control control, float lines)
    {
        var metrics = MeasureTextUnits(control);
        return Math.Max(1, (int)Math.Round(
            metrics.LineHeight * Math.Max(0F, lines)));
    }

    /// <summary>
    /// Converts a character count on the measured primary Japanese font to logical pixels.
    /// </summary>
    public static int ResolveTextWidth(Form form, float fullWidthCharacters)
    {
        return Characters(form, fullWidthCharacters);
    }

    /// <summary>
    /// Resolves the lower client-size boundary at the current monitor DPI.
    /// The result remains within the monitor working area and never collapses to an unusable size.
    /// </summary>
    public static Size ResolveMinimumClientSize(Form form, Kind kind, Screen? screen = null)
    {
        ArgumentNullException.ThrowIfNull(form);
        var profile = GetProfile(kind);
        var metrics = MeasureTextUnits(form);
        var target = screen ?? ResolveScreen(form);
        var workingArea = target.WorkingArea;
        var edgeMargin = Math.Max(
            1,
            (int)Math.Round(metrics.LineHeight * profile.EdgeMarginLines));
        var maximum = new Size(
            Math.Max(1, workingArea.Width - (edgeMargin * 2)),
            Math.Max(1, workingArea.Height - (edgeMargin * 2)));
        var minimum = new Size(
            Math.Max(1, (int)Math.Round(metrics.FullWidthCharacterWidth * profile.MinimumWidthCharacters)),
            Math.Max(1, (int)Math.Round(metrics.LineHeight * profile.MinimumHeightLines)));
        // The minimum is capped by the working area, which keeps MinimumSize from forcing a window
        // larger than the monitor.
        return new Size(Math.Min(maximum.Width, minimum.Width), Math.Min(maximum.Height, minimum.Height));
    }

    /// <summary>
    /// Applies the resolved client size before the form is centered or shown.
    /// </summary>
    public static void ApplyClientSize(
        Form form,
        Kind kind,
        Screen? screen = null,
        bool applyMinimumSize = false)
    {
        ArgumentNullException.ThrowIfNull(form);
        var target = screen ?? ResolveScreen(form);
        form.ClientSize = ResolveClientSize(form, kind, target);
        if (applyMinimumSize)
        {
            ApplyMinimumClientSize(form, kind, target);
        }
    }

    /// <summary>
    /// Applies the resolved client size and centers the resulting frame on the target monitor.
    /// </summary>
    public static void ApplyClientSizeAndCenter(
        Form form,
        Kind kind,
        Screen? screen = null,
        bool applyMinimumSize = false)
    {
        ArgumentNullException.ThrowIfNull(form);
        var target = screen ?? ResolveScreen(form);
        // A manual start position is needed so that the Location set by CenterCurrentSize is not
        // replaced by WinForms when the form is shown.
        form.StartPosition = FormStartPosition.Manual;
        ApplyClientSize(form, kind, target, applyMinimumSize);
        CenterCurrentSize(form, target);
    }

    /// <summary>
    /// Centers the existing frame dimensions inside one monitor working area.
    /// </summary>
    public static void CenterCurrentSize(Form form, Screen screen)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(screen);
        var workingArea = screen.WorkingArea;
        var left = workingArea.Left + ((workingArea.Width - form.Width) / 2);
        var top = workingArea.Top + ((workingArea.Height - form.Height) / 2);
        // When the form is larger than the working area, the offset would be negative. Clamping
        // pins the top-left corner inside the area so the caption stays reachable.
        left = Math.Max(workingArea.Left, left);
        top = Math.Max(workingArea.Top, top);
        form.Location = new Point(left, top);
    }

    /// <summary>
    /// Applies the resolved minimum as a complete frame size while preserving visible borders and captions.
    /// This uses the resulting nonclient sizes and never disables operating-system resizing.
    /// </summary>
    public static void ApplyMinimumClientSize(Form form, Kind kind, Screen? screen = null)
    {
        ArgumentNullException.ThrowIfNull(form);
        var target = screen ?? ResolveScreen(form);
        var minimumClient = ResolveMinimumClientSize(form, kind, target);
        // The frame size is the difference between the window and client sizes as they are now. It
        // is added to the client minimum because MinimumSize limits the whole window, not the
        // client area. This is exact only after the form's border style is final.
        var frameWidth = Math.Max(0, form.Width - form.ClientSize.Width);
        var frameHeight = Math.Max(0, form.Height - form.ClientSize.Height);
        form.MinimumSize = new Size(
            minimumClient.Width + frameWidth,
            minimumClient.Height + frameHeight);
    }

    /// <summary>
    /// Computes a monitor-centered bounds rectangle including the form's existing nonclient frame.
    /// </summary>
    public static Rectangle ResolveCenteredBounds(Form form, Kind kind, Screen screen)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(screen);
        var clientSize = ResolveClientSize(form, kind, screen);
        var frameWidth = Math.Max(0, form.Width - form.ClientSize.Width);
        var frameHeight = Math.Max(0, form.Height - form.ClientSize.Height);
        // The whole frame is capped at the working area size, so the centring offsets below are
        // never negative.
        var width = Math.Min(screen.WorkingArea.Width, clientSize.Width + frameWidth);
        var height = Math.Min(screen.WorkingArea.Height, clientSize.Height + frameHeight);
        return new Rectangle(
            screen.WorkingArea.Left + ((screen.WorkingArea.Width - width) / 2),
            screen.WorkingArea.Top + ((screen.WorkingArea.Height - height) / 2),
            width,
            height);
    }

    /// <summary>
    /// Before a handle exists the form has no monitor of its own. In that case the monitor under
    /// the cursor is used.
    /// </summary>
    private static Screen ResolveScreen(Form form)
    {
        return form.IsHandleCreated
            ? Screen.FromHandle(form.Handle)
            : Screen.FromPoint(Cursor.Position);
    }

    /// <summary>
    /// The DPI is chosen in order: the control's DeviceDpi once a handle exists, then a Graphics
    /// object created for the control, then 96. Any failure in CreateGraphics is swallowed so that
    /// measuring never throws.
    /// </summary>
    private static float ResolveDpi(Control control)
    {
        if (control.IsHandleCreated && DeviceDpi(control) > 0)
        {
            return DeviceDpi(control);
        }

        try
        {
            using var graphics = control.CreateGraphics();
            if (graphics.DpiY > 0F)
            {
                return graphics.DpiY;
            }
        }
        catch
        {
        }

        return ReferenceDpi;
    }

    /// <summary>
    /// Control.DeviceDpi, read through reflection because Mono's WinForms has no such property; there
    /// it gives 0, which the callers take as unknown.
    /// </summary>
    internal static int DeviceDpi(Control control)
        => typeof(Control).GetProperty("DeviceDpi")?.GetValue(control) is int dpi ? dpi : 0;

    /// <summary>
    /// Clamps a preferred length between a minimum and a maximum, where the maximum comes from the
    /// working area. When the working area is smaller than the minimum, the maximum wins, so the
    /// window never outgrows the monitor. A non-positive maximum means there is no usable bound,
    /// and the preferred value is kept.
    /// </summary>
    private static int ClampPreferred(int preferred, int minimum, int maximum)
    {
        // Math.Clamp throws when its minimum is greater than its maximum. The two early returns
        // make sure it is reached only when minimum is at most maximum.
        if (maximum <= 0)
        {
            return Math.Max(1, preferred);
        }

        if (maximum < minimum)
        {
            return maximum;
        }

        return Math.Clamp(preferred, minimum, maximum);
    }

    internal readonly record struct TextMetrics(
        float FullWidthCharacterWidth,
        float LineHeight,
        float WidthScale,
        float HeightScale);

    internal readonly record struct ToastGeometry(
        Size ClientSize,
        Padding OuterPadding,
        int ActionButtonSize,
        int TitleSingleLineHeight,
        int TitleTwoLineHeight,
        int InterRowGap,
        int MessageRowHeight,
        int ProgressRowHeight,
        int ProgressBarHeight,
        int ScreenMargin,
        int CornerRadius,
        int IconGlyphInset,
        int IconHoverInset,
        Padding TextMargin,
        Padding ProgressMargin,
        Padding VisualContentInset,
        Padding VisualProgressInset,
        int TitleFallbackSideAllowance);

    private static TextMetrics MeasureTextUnits(Font font, float dpi)
    {
        // A zero, negative, NaN or infinite DPI falls back to 96. This keeps MeasureRaw from
        // setting an invalid bitmap resolution.
        var effectiveDpi = float.IsFinite(dpi) && dpi > 0F ? dpi : ReferenceDpi;
        var current = MeasureRaw(font, effectiveDpi);
        // The reference metrics are measured once, lazily, with the reference font at 96 DPI.
        // Every scale factor is the current measurement divided by this one. For example, a
        // current height of 30 px against a reference height of 20 px gives a HeightScale of 1.5.
        var reference = ReferenceMetrics.Value;
        return new TextMetrics(
            Math.Max(1F, current.Width),
            Math.Max(1F, current.Height),
            Math.Max(0.1F, current.Width / reference.Width),
            Math.Max(0.1F, current.Height / reference.Height));
    }

    private static (float Width, float Height) CreateReferenceMetrics()
    {
        using var font = new Font(
            ReferenceFontFamily,
            ReferenceFontPointSize,
            FontStyle.Regular,
            GraphicsUnit.Point);
        return MeasureRaw(font, ReferenceDpi);
    }

    private static (float Width, float Height) MeasureRaw(Font font, float dpi)
    {
        using var bitmap = new Bitmap(8, 8);
        // The bitmap is only a measuring surface, so its pixel size does not matter. Setting its
        // resolution to the requested DPI makes MeasureString and GetHeight report pixels at that
        // DPI without needing a window or screen device.
        bitmap.SetResolution(dpi, dpi);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.PageUnit = GraphicsUnit.Pixel;
        // Sixteen copies of one full-width kana are measured and the width is divided by the
        // count. This averages out rounding in a single glyph, and it gives the width of one
        // full-width character, which is the unit the profiles count in.
        var sample = new string('あ', 16);
        // GenericTypographic is shared, so a clone is changed instead. The typographic format
        // leaves out the extra padding the default format adds around the string.
        // MeasureTrailingSpaces stops trailing blanks from being dropped from the width.
        using var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
        var measuredWidth = graphics.MeasureString(
            sample,
            font,
            int.MaxValue,
            format).Width / sample.Length;
        var measuredHeight = font.GetHeight(graphics);
        return (Math.Max(1F, measuredWidth), Math.Max(1F, measuredHeight));
    }

    private static readonly Lazy<(float Width, float Height)> ReferenceMetrics = new(CreateReferenceMetrics);

    /// <summary>
    /// Stores one dialog's preferred size and resize boundary as typographic counts, not physical pixels.
    /// </summary>
    private readonly record struct Profile(
        float WidthCharacters,
        float HeightLines,
        float MinimumWidthCharacters,
        float MinimumHeightLines,
        float EdgeMarginLines);
}
