/*
 * Supplies, for .NET Framework 4.8, the .NET 8 APIs the product calls. Static members sit in
 * extension blocks on the type they belong to, instance members are ordinary extension methods,
 * and MathF and ZLibStream are whole types. Most members are thin wrappers over older overloads,
 * while the async file and process helpers run the blocking call through Task.Run. Only
 * ProcessStartInfo.ArgumentList keeps state: a collection per ProcessStartInfo, held in a weak
 * table, rewrites Arguments after each change.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// The .NET 8 members that the product calls and net48 lacks, written as C# 14 extension members
/// so the calling lines stay as they are.
/// </summary>
public static class NetFrameworkPolyfills
{
    /// <summary>
    /// The keys are weak: a collection stays attached while its ProcessStartInfo lives, without
    /// keeping it alive. Repeated ArgumentList reads return the same collection.
    /// </summary>
    private static readonly ConditionalWeakTable<ProcessStartInfo, ArgumentCollection> ArgumentLists = new();

    extension(ArgumentNullException)
    {
        public static void ThrowIfNull([NotNull] object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            if (argument is null)
            {
                throw new ArgumentNullException(paramName);
            }
        }
    }

    extension(ArgumentException)
    {
        public static void ThrowIfNullOrWhiteSpace([NotNull] string? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
        {
            // Null is reported as ArgumentNullException before the whitespace check runs.
            ArgumentNullException.ThrowIfNull(argument, paramName);
            if (string.IsNullOrWhiteSpace(argument))
            {
                throw new ArgumentException("The value cannot be an empty string or composed entirely of whitespace.", paramName);
            }
        }
    }

    extension(File)
    {
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            // An existing destination is replaced only when overwrite is set; File.Replace puts
            // the source's content in place and removes the source file. Otherwise File.Move runs,
            // and it throws if the destination exists.
            if (overwrite && File.Exists(destFileName))
            {
                File.Replace(sourceFileName, destFileName, destinationBackupFileName: null);
                return;
            }

            File.Move(sourceFileName, destFileName);
        }

        // The token is checked only before the read starts. Once the read is running, the token
        // does not interrupt it.
        public static Task<string> ReadAllTextAsync(string path, CancellationToken cancellationToken = default)
            => Task.Run(() => File.ReadAllText(path), cancellationToken);

        public static Task WriteAllTextAsync(string path, string? contents, CancellationToken cancellationToken = default)
            => Task.Run(() => File.WriteAllText(path, contents), cancellationToken);

        public static Task WriteAllTextAsync(string path, string? contents, Encoding encoding, CancellationToken cancellationToken = default)
            => Task.Run(() => File.WriteAllText(path, contents, encoding), cancellationToken);

        public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default)
            => Task.Run(() => File.ReadAllBytes(path), cancellationToken);

        public static Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
            => Task.Run(() => File.WriteAllBytes(path, bytes), cancellationToken);
    }

    extension(Math)
    {
        // Example: Clamp(15, 0, 10) gives 10 and Clamp(-3, 0, 10) gives 0. The min test runs
        // first.
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;

        public static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    extension(float)
    {
        public static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        // The span is copied into a string, because net48's float.Parse takes only strings.
        public static float Parse(ReadOnlySpan<char> s, System.Globalization.NumberStyles style, IFormatProvider? provider) => float.Parse(s.ToString(), style, provider);
    }

    extension(Random)
    {
        public static Random Shared => SharedRandom.Instance;
    }

    /// <summary>
    /// ProcessPath prefers the entry assembly's file. It falls back to the main module when there
    /// is no entry assembly or its Location is empty, as it is for an assembly loaded from bytes.
    /// </summary>
    extension(Environment)
    {
        /// <summary>
        /// The entry assembly's path: under Mono the process itself is mono.
        /// </summary>
        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location is { Length: > 0 } location
            ? location
            : Process.GetCurrentProcess().MainModule?.FileName;

        // Each read creates a new Process object for the current process, but the id it returns
        // stays the same.
        public static int ProcessId => Process.GetCurrentProcess().Id;
    }

    extension(Encoding)
    {
        // Code page 28591 is ISO-8859-1, which maps each byte 0 to 255 to the same code point.
        public static Encoding Latin1 => Encoding.GetEncoding(28591);
    }

    extension(Convert)
    {
        // The output is uppercase, with two digits per byte: { 0x0A, 0xFF } gives "0AFF", and an
        // empty array gives an empty string.
        public static string ToHexString(byte[] inArray)
        {
            StringBuilder builder = new(inArray.Length * 2);
            foreach (byte value in inArray)
            {
                builder.Append(value.ToString("X2"));
            }

            return builder.ToString();
        }
    }

    extension(string)
    {
        // The char separator becomes a one-character string for the older Join overloads.
        public static string Join(char separator, params string?[] value) => string.Join(separator.ToString(), value);

        public static string Join(char separator, params object?[] values) => string.Join(separator.ToString(), values);
    }

    /// <summary>
    /// Because Brotli is None, OR-ing it into other flags leaves them unchanged.
    /// </summary>
    extension(DecompressionMethods)
    {
        /// <summary>
        /// net48 cannot decode Brotli, so asking for it adds nothing.
        /// </summary>
        public static DecompressionMethods Brotli => DecompressionMethods.None;
    }

    extension(System.Security.Cryptography.SHA256)
    {
        // Each call creates a new SHA256 instance and disposes it on return.
        public static byte[] HashData(byte[] source)
        {
            using var sha256 = System.Security.Cryptography.SHA256.Create();
            return sha256.ComputeHash(source);
        }
    }

    extension(System.Security.Cryptography.RandomNumberGenerator)
    {
        // A count of 0 gives an empty array; otherwise the generator fills every byte.
        public static byte[] GetBytes(int count)
        {
            byte[] bytes = new byte[count];
            using var generator = System.Security.Cryptography.RandomNumberGenerator.Create();
            generator.GetBytes(bytes);
            return bytes;
        }
    }

    /// <summary>
    /// Reads through a temporary array of the span's length and copies back only the bytes read. A
    /// return of 0 means the end of the stream.
    /// </summary>
    public static int Read(this Stream stream, Span<byte> buffer)
    {
        byte[] array = new byte[buffer.Length];
        int read = stream.Read(array, 0, array.Length);
        array.AsSpan(0, read).CopyTo(buffer);
        return read;
    }

    /// <summary>
    /// The span is copied into an array, the only form net48's Stream.Write takes.
    /// </summary>
    public static void Write(this Stream stream, ReadOnlySpan<byte> buffer)
    {
        byte[] array = buffer.ToArray();
        stream.Write(array, 0, array.Length);
    }

    /// <summary>
    /// Empty text gives false rather than an index error.
    /// </summary>
    public static bool StartsWith(this string text, char value) => text.Length > 0 && text[0] == value;

    public static bool Contains(this string text, char value) => text.IndexOf(value) >= 0;

    public static bool Contains(this string text, string value, StringComparison comparisonType) => text.IndexOf(value, comparisonType) >= 0;

    /// <summary>
    /// Scans left to right and replaces non-overlapping matches. "aXbx" with "x" to "-" under
    /// OrdinalIgnoreCase gives "a-b-". A null newValue appends nothing, so the matches are removed.
    /// </summary>
    public static string Replace(this string text, string oldValue, string? newValue, StringComparison comparisonType)
    {
        StringBuilder builder = new();
        int start = 0;
        int index;
        while ((index = text.IndexOf(oldValue, start, comparisonType)) >= 0)
        {
            builder.Append(text, start, index - start).Append(newValue);
            start = index + oldValue.Length;
        }

        return builder.Append(text, start, text.Length - start).ToString();
    }

    extension(StringSplitOptions)
    {
        // 2 is the value .NET 5 and later use for TrimEntries. net48's Split rejects it, so the
        // Split below handles it without passing it on.
        public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
    }

    /// <summary>
    /// TrimEntries, which net48's Split refuses, trims each part before empty parts are dropped.
    /// </summary>
    public static string[] Split(this string text, char separator, StringSplitOptions options) =>
        (options & StringSplitOptions.TrimEntries) == 0
            ? text.Split(new[] { separator }, options)
            : text.Split(separator)
                .Select(part => part.Trim())
                .Where(part => part.Length > 0 || (options & StringSplitOptions.RemoveEmptyEntries) == 0)
                .ToArray();

    /// <summary>
    /// An existing key keeps its value, and false is returned.
    /// </summary>
    public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        where TKey : notnull
    {
        if (dictionary.ContainsKey(key))
        {
            return false;
        }

        dictionary.Add(key, value);
        return true;
    }

    /// <summary>
    /// When the key is missing, value is default and false is returned.
    /// </summary>
    public static bool Remove<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, [MaybeNullWhen(false)] out TValue value)
        where TKey : notnull
        => dictionary.TryGetValue(key, out value) && dictionary.Remove(key);

    /// <summary>
    /// Stops only the wait: the task itself runs on when the token is cancelled.
    /// </summary>
    public static async Task<TResult> WaitAsync<TResult>(this Task<TResult> task, CancellationToken cancellationToken)
    {
        // The token cancels only this second task. WhenAny returns whichever of the two finishes
        // first, and the second await yields its result, exception or OperationCanceledException.
        // A token that is already cancelled runs the callback at once.
        TaskCompletionSource<TResult> cancelled = new();
        using (cancellationToken.Register(() => cancelled.TrySetCanceled(cancellationToken)))
        {
            return await (await Task.WhenAny(task, cancelled.Task).ConfigureAwait(false)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// net48's HttpContent has no overloads that take a token. The token is accepted and not used,
    /// so reading runs to the end.
    /// </summary>
    public static Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken cancellationToken)
        => content.ReadAsStringAsync();

    public static Task<Stream> ReadAsStreamAsync(this HttpContent content, CancellationToken cancellationToken)
        => content.ReadAsStreamAsync();

    public static Task<byte[]> ReadAsByteArrayAsync(this HttpContent content, CancellationToken cancellationToken)
        => content.ReadAsByteArrayAsync();

    /// <summary>
    /// WaitForExit blocks a thread-pool thread, and the token only keeps the wait from starting.
    /// </summary>
    public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default)
        => Task.Run(process.WaitForExit, cancellationToken);

    /// <summary>
    /// The factory runs on the first ArgumentList read for each ProcessStartInfo and receives that
    /// instance as info.
    /// </summary>
    extension(ProcessStartInfo startInfo)
    {
        /// <summary>
        /// Each change is written into Arguments, quoted as the Windows command line parser reads it.
        /// </summary>
        public Collection<string> ArgumentList => ArgumentLists.GetValue(startInfo, static info => new ArgumentCollection(info));
    }

    /// <summary>
    /// Every insert, replace, remove or clear goes through these Collection overrides and rebuilds
    /// Arguments from all items. A value set on Arguments directly is therefore overwritten at the
    /// next change.
    /// </summary>
    private sealed class ArgumentCollection(ProcessStartInfo startInfo) : Collection<string>
    {
        protected override void InsertItem(int index, string item)
        {
            base.InsertItem(index, item);
            Update();
        }

        protected override void SetItem(int index, string item)
        {
            base.SetItem(index, item);
            Update();
        }

        protected override void RemoveItem(int index)
        {
            base.RemoveItem(index);
            Update();
        }

        protected override void ClearItems()
        {
            base.ClearItems();
            Update();
        }

        private void Update() => startInfo.Arguments = string.Join(" ", this.Select(Quote));

        private static string Quote(string argument)
        {
            // Nonempty arguments without a space, tab or quote pass as they are. An empty one
            // falls through and becomes a pair of quotes.
            if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
            {
                return argument;
            }

            StringBuilder builder = new("\"");
            int backslashes = 0;
            foreach (char character in argument)
            {
                // Backslashes are held back because their count depends on what follows: they stay
                // literal unless a quote comes next.
                if (character == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Before a quote, n backslashes become 2n + 1, so the quote stays part of the
                // argument: a\"b becomes "a\\\"b".
                builder.Append('\\', character == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                builder.Append(character);
            }

            // Trailing backslashes are doubled so the closing quote is not escaped: C:\My Dir\
            // becomes "C:\My Dir\\".
            return builder.Append('\\', backslashes * 2).Append('"').ToString();
        }
    }

    /// <summary>
    /// The nested class creates the one instance no later than the first Random.Shared read, and
    /// every caller shares it.
    /// </summary>
    private static class SharedRandom
    {
        public static readonly Random Instance = new();
    }
}

/// <summary>
/// System.MathF, which net48 lacks as a whole type (so no extension block can add to it).
/// </summary>
public static class MathF
{
    /// <summary>
    /// The comparison is done as float through Math.Max's float overload.
    /// </summary>
    public static float Max(float x, float y) => Math.Max(x, y);
}

/// <summary>
/// System.IO.Compression.ZLibStream, which net48 lacks as a whole type; only reading is used: the
/// two-byte zlib header is checked and skipped and the deflate data after it is inflated (the
/// Adler-32 trailer is not checked).
/// </summary>
public sealed class ZLibStream(Stream stream, System.IO.Compression.CompressionMode mode)
    : System.IO.Compression.DeflateStream(SkipHeader(stream), mode)
{
    /// <summary>
    /// This runs before the DeflateStream constructor, as its argument, so the stream is positioned
    /// past the two header bytes. The low four bits of the first byte must be 8 (deflate), and the
    /// two bytes read as a 16-bit number must be a multiple of 31: 0x78 0x9C gives 30876 = 31 ×
    /// 996. An empty stream gives -1, which fails the first test.
    /// </summary>
    private static Stream SkipHeader(Stream stream)
    {
        int cmf = stream.ReadByte();
        int flg = stream.ReadByte();
        if ((cmf & 0x0F) != 8 || flg < 0 || ((cmf << 8) | flg) % 31 != 0)
        {
            throw new InvalidDataException("The data has no zlib header.");
        }

        return stream;
    }
}
