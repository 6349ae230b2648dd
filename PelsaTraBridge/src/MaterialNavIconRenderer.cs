/*
 * Draws a fixed set of navigation icons with System.Drawing by filling outlines stored as SVG path
 * data. Each outline is parsed once, when the class is first used, into a GraphicsPath held in a
 * static dictionary keyed by icon. Draw scales the chosen path from its 24-unit square into the
 * largest centred square that fits the target rectangle. The nested parser walks the path text
 * with a small cursor reader. It handles moveto, lineto, horizontal and vertical lineto, cubic and
 * smooth cubic curves, and closepath, in both absolute and relative forms.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace PelsaTra.VirtualPrinter;

internal static class MaterialNavIconRenderer
{
    /// <summary>
    /// Built once and shared by every Draw call, which only reads the paths. A parse failure here
    /// is raised from the static initializer, so the class fails with TypeInitializationException
    /// on first use.
    /// </summary>
    private static readonly IReadOnlyDictionary<MaterialNavIcon, GraphicsPath> Paths = new Dictionary<MaterialNavIcon, GraphicsPath>
    {
        [MaterialNavIcon.Home] = SvgPathParser.Parse(
            "M10 20v-6h4v6h5v-8h3L12 3 2 12h3v8z"),
        [MaterialNavIcon.AccountCircle] = SvgPathParser.Parse(
            "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 3c1.66 0 3 1.34 3 3s-1.34 3-3 3-3-1.34-3-3 1.34-3 3-3zm0 14.2c-2.5 0-4.71-1.28-6-3.22.03-1.99 4-3.08 6-3.08 1.99 0 5.97 1.09 6 3.08-1.29 1.94-3.5 3.22-6 3.22z"),
        [MaterialNavIcon.Assessment] = SvgPathParser.Parse(
            "M19 3H5c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h14c1.1 0 2-.9 2-2V5c0-1.1-.9-2-2-2zM9 17H7v-7h2v7zm4 0h-2V7h2v10zm4 0h-2v-4h2v4z"),
        [MaterialNavIcon.CreditCard] = SvgPathParser.Parse(
            "M20 4H4c-1.11 0-1.99.89-1.99 2L2 18c0 1.11.89 2 2 2h16c1.11 0 2-.89 2-2V6c0-1.11-.89-2-2-2zm0 14H4v-6h16v6zm0-10H4V6h16v2z"),
        [MaterialNavIcon.Print] = SvgPathParser.Parse(
            "M19 8H5c-1.66 0-3 1.34-3 3v4h4v4h12v-4h4v-4c0-1.66-1.34-3-3-3zm-3 9H8v-5h8v5zm3-5c-.55 0-1-.45-1-1s.45-1 1-1 1 .45 1 1-.45 1-1 1zM18 3H6v4h12V3z"),
        [MaterialNavIcon.OpenInNew] = SvgPathParser.Parse(
            "M19 19H5V5h7V3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2v-7h-2v7zM14 3v2h3.59l-9.83 9.83 1.41 1.41L19 6.41V10h2V3h-7z"),
        [MaterialNavIcon.Description] = SvgPathParser.Parse(
            "M14 2H6c-1.1 0-1.99.9-1.99 2L4 20c0 1.1.89 2 1.99 2H18c1.1 0 2-.9 2-2V8l-6-6zm2 16H8v-2h8v2zm0-4H8v-2h8v2zm-3-5V3.5L18.5 9H13z"),
        [MaterialNavIcon.Info] = SvgPathParser.Parse(
            "M11 17h2v-6h-2v6zm1-15C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8zM11 9h2V7h-2v2z"),
        [MaterialNavIcon.PushPin] = SvgPathParser.Parse(
            "M16 12V4h1V2H7v2h1v8l-2 2v2h5v6h2v-6h5v-2l-2-2zm-6-8h4v8.83L15.17 14H8.83L10 12.83V4z"),
        [MaterialNavIcon.Close] = SvgPathParser.Parse(
            "M18.3 5.71 12 12l6.3 6.29-1.41 1.42L10.59 13.41 4.29 19.71 2.88 18.3 9.17 12 2.88 5.7 4.29 4.29 10.59 10.59 16.89 4.29z")
    };

    public static void Draw(Graphics graphics, MaterialNavIcon icon, Rectangle bounds, Color color)
    {
        // An empty or inverted rectangle draws nothing.
        if (bounds.Width <= 0 || bounds.Height <= 0) return;

        // Example: bounds at (10,5) sized 40x30 give size 30, offsetX 10 + 10/2 = 15, offsetY 5
        // and scale 1.25, so the 24-unit icon fills a 30-pixel square centred horizontally.
        var size = Math.Min(bounds.Width, bounds.Height);
        var offsetX = bounds.Left + (bounds.Width - size) / 2f;
        var offsetY = bounds.Top + (bounds.Height - size) / 2f;
        var scale = size / 24f;
        // Saving the state lets the finally block undo the translate, scale, smoothing and
        // pixel-offset changes, so the caller's Graphics is left as it was even if filling throws.
        var state = graphics.Save();
        try
        {
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            graphics.TranslateTransform(offsetX, offsetY);
            graphics.ScaleTransform(scale, scale);
            using var brush = new SolidBrush(color);
            // The dictionary indexer throws KeyNotFoundException for an icon value with no entry.
            graphics.FillPath(brush, Paths[icon]);
        }
        finally
        {
            graphics.Restore(state);
        }
    }

    private static class SvgPathParser
    {
        public static GraphicsPath Parse(string data)
        {
            var reader = new PathReader(data);
            var path = new GraphicsPath();
            // current is the pen position that relative coordinates add to. figureStart is where
            // the open figure began and is restored on closepath. previousCubicControl is the last
            // second control point, kept for smooth-curve reflection.
            var current = new PointF(0, 0);
            var figureStart = current;
            var previousCubicControl = current;
            // command persists between loop passes, so numbers with no letter before them repeat
            // the last command; '\0' means no command is in force.
            char command = '\0';
            char previousDrawingCommand = '\0';

            while (reader.HasMore)
            {
                if (reader.TryReadCommand(out var next))
                    command = next;
                else if (command == '\0')
                    throw new FormatException("SVG path data must begin with a command.");

                // Lowercase letters mean coordinates relative to the current point; the uppercase
                // form selects the case below.
                var relative = char.IsLower(command);
                var normalized = char.ToUpperInvariant(command);
                switch (normalized)
                {
                    case 'M':
                    {
                        // Only the first pair of a moveto starts a new figure; later pairs in the
                        // same run become straight lines from the current point.
                        var firstPoint = true;
                        while (reader.NextIsNumber)
                        {
                            var point = ReadPoint(reader, relative, current);
                            if (firstPoint)
                            {
                                // StartFigure ends any open figure without closing it, so the new
                                // subpath is not connected to the last point drawn.
                                path.StartFigure();
                                current = point;
                                figureStart = point;
                                firstPoint = false;
                            }
                            else
                            {
                                path.AddLine(current, point);
                                current = point;
                            }

                            // The recorded command is the lineto letter, so an S straight after a
                            // moveto takes the current point as its first control point.
                            previousDrawingCommand = firstPoint ? command : relative ? 'l' : 'L';
                            previousCubicControl = current;
                        }
                        // Extra numbers after a moveto are read as lineto in the same relative or
                        // absolute mode, following the SVG rule for implicit commands.
                        command = relative ? 'l' : 'L';
                        break;
                    }
                    case 'L':
                        // In relative form each pair adds to the point reached by the pair before
                        // it; for example, l1 0 1 0 from (2,2) ends at (4,2).
                        while (reader.NextIsNumber)
                        {
                            var point = ReadPoint(reader, relative, current);
                            path.AddLine(current, point);
                            current = point;
                            previousCubicControl = current;
                        }
                        previousDrawingCommand = command;
                        break;
                    case 'H':
                        while (reader.NextIsNumber)
                        {
                            var x = reader.ReadNumber();
                            // Only x changes and y stays at the current y; for example, h4 from
                            // (10,14) reaches (14,14), while H4 reaches (4,14).
                            var point = new PointF(relative ? current.X + x : x, current.Y);
                            path.AddLine(current, point);
                            current = point;
                            previousCubicControl = current;
                        }
                        previousDrawingCommand = command;
                        break;
                    case 'V':
                        while (reader.NextIsNumber)
                        {
                            var y = reader.ReadNumber();
                            var point = new PointF(current.X, relative ? current.Y + y : y);
                            path.AddLine(current, point);
                            current = point;
                            previousCubicControl = current;
                        }
                        previousDrawingCommand = command;
                        break;
                    case 'C':
                        while (reader.NextIsNumber)
                        {
                            // All three points of a relative curve are offset from the segment's
                            // start point, not from each other, because current only moves after
                            // the whole triple is read.
                            var control1 = ReadPoint(reader, relative, current);
                            var control2 = ReadPoint(reader, relative, current);
                            var end = ReadPoint(reader, relative, current);
                            path.AddBezier(current, control1, control2, end);
                            current = end;
                            previousCubicControl = control2;
                        }
                        previousDrawingCommand = command;
                        break;
                    case 'S':
                        while (reader.NextIsNumber)
                        {
                            // Reflection applies only when the previous command was C or S; after
                            // anything else, the first control point is the current point itself.
                            var previousWasCubic = char.ToUpperInvariant(previousDrawingCommand) is 'C' or 'S';
                            var control1 = previousWasCubic
                                ? new PointF(2f * current.X - previousCubicControl.X, 2f * current.Y - previousCubicControl.Y)
                                : current;
                            var control2 = ReadPoint(reader, relative, current);
                            var end = ReadPoint(reader, relative, current);
                            path.AddBezier(current, control1, control2, end);
                            current = end;
                            previousCubicControl = control2;
                            // Recorded per segment, so chained S segments each reflect the control
                            // point of the one before.
                            previousDrawingCommand = command;
                        }
                        break;
                    case 'Z':
                        // CloseFigure adds the edge back to the figure's start, and the pen
                        // returns there so a following relative command starts from that point.
                        path.CloseFigure();
                        current = figureStart;
                        previousCubicControl = current;
                        previousDrawingCommand = command;
                        // Clearing command makes bare numbers after a closepath fail as data with
                        // no command.
                        command = '\0';
                        break;
                    default:
                        // The partly built path is disposed before throwing for letters this
                        // parser does not handle, such as A or Q.
                        path.Dispose();
                        throw new NotSupportedException($"Unsupported SVG path command '{command}'.");
                }
            }

            return path;
        }

        /// <summary>
        /// Reads x then y; for relative input both are added to origin, which callers pass as the
        /// point at the start of the segment.
        /// </summary>
        private static PointF ReadPoint(PathReader reader, bool relative, PointF origin)
        {
            var x = reader.ReadNumber();
            var y = reader.ReadNumber();
            return relative ? new PointF(origin.X + x, origin.Y + y) : new PointF(x, y);
        }

        /// <summary>
        /// A forward-only cursor over the path text. Every read first skips whitespace and commas,
        /// so "10,20" and "10 20" parse alike.
        /// </summary>
        private sealed class PathReader
        {
            private readonly string _data;
            private int _index;

            public PathReader(string data)
            {
                _data = data;
            }

            /// <summary>
            /// Skips separators as a side effect, so trailing spaces or commas count as no more
            /// data.
            /// </summary>
            public bool HasMore
            {
                get
                {
                    SkipSeparators();
                    return _index < _data.Length;
                }
            }

            public bool NextIsNumber
            {
                get
                {
                    SkipSeparators();
                    if (_index >= _data.Length) return false;
                    var value = _data[_index];
                    // A sign or a dot can start a number, so compact data such as "1.34-3" or
                    // ".45.45" splits into two values without separators.
                    return value is '+' or '-' or '.' || char.IsDigit(value);
                }
            }

            public bool TryReadCommand(out char command)
            {
                SkipSeparators();
                // Any letter counts as a command here. An exponent letter does not arrive here,
                // because ReadNumber consumes it as part of its number.
                if (_index < _data.Length && char.IsLetter(_data[_index]))
                {
                    command = _data[_index++];
                    return true;
                }
                command = '\0';
                return false;
            }

            public float ReadNumber()
            {
                SkipSeparators();
                var start = _index;
                // The optional sign, integer digits and fraction are consumed in turn. At least
                // one digit is required in the integer or fraction part, so "-", "." or "-." alone
                // throws FormatException giving its start position.
                if (_index < _data.Length && _data[_index] is '+' or '-')
                    _index++;

                var hasDigits = false;
                while (_index < _data.Length && char.IsDigit(_data[_index]))
                {
                    hasDigits = true;
                    _index++;
                }

                if (_index < _data.Length && _data[_index] == '.')
                {
                    _index++;
                    while (_index < _data.Length && char.IsDigit(_data[_index]))
                    {
                        hasDigits = true;
                        _index++;
                    }
                }

                if (!hasDigits)
                    throw new FormatException($"Invalid SVG number at character {start}.");

                // An exponent such as "1e-3" is consumed after the mantissa. The whole slice is
                // then parsed with invariant culture, so "." is the decimal point whatever the
                // user's locale.
                if (_index < _data.Length && _data[_index] is 'E' or 'e')
                {
                    _index++;
                    if (_index < _data.Length && _data[_index] is '+' or '-')
                        _index++;
                    while (_index < _data.Length && char.IsDigit(_data[_index]))
                        _index++;
                }

                return float.Parse(_data.AsSpan(start, _index - start), NumberStyles.Float, CultureInfo.InvariantCulture);
            }

            private void SkipSeparators()
            {
                while (_index < _data.Length && (char.IsWhiteSpace(_data[_index]) || _data[_index] == ','))
                    _index++;
            }
        }
    }
}
