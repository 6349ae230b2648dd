// Stand-in for Windows.Data.Pdf.PdfDocument (Windows Runtime): a PDF read by Debian's poppler-utils;
// pdfinfo gives the page count and page sizes, pdftoppm renders a page (see PdfPage).
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

/// <summary>
/// A PDF that poppler cannot read, or a poppler tool that exits with an error, ends in
/// InvalidDataException in this stub, whereas the Windows class reports such failures as a Windows
/// Runtime error carrying an HRESULT.
/// </summary>
public sealed class PdfDocument
{
    private static readonly Regex PageLineRegex = new(@"^Page\s+(\d+)\s+(size|rot):\s+([\d.]+)(?:\s+x\s+([\d.]+))?", RegexOptions.Multiline);

    private readonly string? _path;
    private readonly byte[]? _bytes;
    private readonly PdfPage[] _pages;

    private PdfDocument(string? path, byte[]? bytes)
    {
        _path = path;
        _bytes = bytes;
        string info = global::System.Text.Encoding.UTF8.GetString(RunPoppler("pdfinfo", "-f 1 -l 2147483647 {0}"));
        Match pages = Regex.Match(info, @"^Pages:\s+(\d+)", RegexOptions.Multiline);
        if (!pages.Success)
        {
            throw new InvalidDataException("The PDF could not be read.");
        }

        var sizes = new (double Width, double Height)[int.Parse(pages.Groups[1].Value, CultureInfo.InvariantCulture)];
        var rotations = new int[sizes.Length];
        foreach (Match line in PageLineRegex.Matches(info))
        {
            int index = int.Parse(line.Groups[1].Value, CultureInfo.InvariantCulture) - 1;
            double value = double.Parse(line.Groups[3].Value, CultureInfo.InvariantCulture);
            if (line.Groups[2].Value == "rot")
                rotations[index] = (int)value;
            else
                sizes[index] = (value, double.Parse(line.Groups[4].Value, CultureInfo.InvariantCulture));
        }

        _pages = new PdfPage[sizes.Length];
        for (int index = 0; index < sizes.Length; index++)
        {
            _pages[index] = new PdfPage(this, (uint)index, sizes[index].Width, sizes[index].Height, rotations[index]);
        }
    }

    public uint PageCount => (uint)_pages.Length;

    public static Task<PdfDocument> LoadFromFileAsync(StorageFile file)
        => Task.Run(() => new PdfDocument(file.Path, null));

    /// <summary>Reads the stream from its current position to the end.</summary>
    public static async Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream inputStream)
    {
        using var copy = new MemoryStream();
        await inputStream.AsStreamForRead().CopyToAsync(copy);
        byte[] bytes = copy.ToArray();
        return await Task.Run(() => new PdfDocument(null, bytes));
    }

    public PdfPage GetPage(uint pageIndex) => _pages[pageIndex];

    /// <summary>
    /// Runs a poppler tool on this document (its file, or a temporary copy of the bytes it was loaded
    /// from), with {0} in arguments standing for the file; returns what the tool writes out.
    /// </summary>
    internal byte[] RunPoppler(string tool, string arguments)
    {
        string path = _path ?? Path.Combine(Path.GetTempPath(), "pdf-" + Guid.NewGuid().ToString("N") + ".pdf");
        try
        {
            if (_path is null)
                File.WriteAllBytes(path, _bytes!);

            using Process process = Process.Start(new ProcessStartInfo(tool)
            {
                Arguments = string.Format(CultureInfo.InvariantCulture, arguments, "\"" + path + "\""),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            })!;
            Task<string> error = process.StandardError.ReadToEndAsync();
            using var output = new MemoryStream();
            process.StandardOutput.BaseStream.CopyTo(output);
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidDataException($"{tool} failed: {error.Result.Trim()}");
            return output.ToArray();
        }
        finally
        {
            if (_path is null)
                File.Delete(path);
        }
    }
}
