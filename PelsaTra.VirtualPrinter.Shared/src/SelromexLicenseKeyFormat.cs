namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Adaptive license-key layout for 16-character credential inputs. The operator
/// may type with or without the canonical <c>-</c> delimiters; both forms are
/// reduced to at most sixteen ASCII alphanumeric characters.
///
/// The displayed grouping follows the user buffer: at a group boundary — 4, 8
/// or 12 characters — typing forward appends the group delimiter
/// automatically, while backspacing leaves it out so no stray delimiter is
/// re-added and the next backspace removes the character typed before it.
///
/// Lowercase letters are upper-cased and every other non-alphanumeric
/// character (whitespace, delimiters, non-ASCII) is silently dropped.
/// </summary>
public static class SelromexLicenseKeyFormat
{
    /// <summary>
    /// Maximum number of ASCII alphanumeric characters retained.
    /// </summary>
    public const int RawCharacterLength = 16;

    public const string Placeholder = "XXXX-XXXX-XXXX-XXXX";

    /// <summary>
    /// Returns the number of ASCII alphanumeric characters present in <paramref
    /// name="text" />, regardless of any surrounding whitespace or delimiter
    /// noise the operator may have typed.
    /// </summary>
    public static int RawCharacterCount(string? text)
    {
        return ExtractAsciiAlphanumeric(text).Count;
    }

    /// <summary>
    /// True when <paramref name="text" /> carries exactly
    /// <see cref="RawCharacterLength" /> usable ASCII alphanumeric characters.
    /// </summary>
    public static bool IsComplete(string? text)
    {
        return RawCharacterCount(text) == RawCharacterLength;
    }

    /// <summary>
    /// Reformat <paramref name="text" /> using whichever groups the operator
    /// has typed so far. The empty buffer renders as an empty string.
    /// </summary>
    public static string Format(string? text, bool isDeleting)
    {
        // Characters past the sixteenth are dropped, so pasted overlong keys are truncated rather
        // than rejected.
        char[] characters = ExtractAsciiAlphanumeric(text)
            .Take(RawCharacterLength)
            .ToArray();

        if (characters.Length == 0)
        {
            return string.Empty;
        }

        List<string> groups = [];
        for (int start = 0; start < characters.Length; start += 4)
        {
            int length = Math.Min(4, characters.Length - start);
            groups.Add(new string(characters, start, length));
        }

        string joined = string.Join("-", groups);

        // While the operator is still typing inside the buffer, keep an open
        // group boundary at 4, 8 or 12 characters so the next typed character
        // starts a fresh group. As above, only happens on forward typing —
        // backspacing never inserts a stray delimiter.
        bool shouldAppendDelimiter = !isDeleting
            && characters.Length is 4 or 8 or 12;
        if (shouldAppendDelimiter)
        {
            joined += "-";
        }

        return joined;
    }

    /// <summary>
    /// Keeps only ASCII alphanumeric characters, takes at most the first
    /// <see cref="RawCharacterLength" /> characters, and groups them in 4s as
    /// <c>XXXX-XXXX-XXXX-XXXX</c>. Empty input stays empty.
    /// </summary>
    public static string NormalizeForServer(string? text)
    {
        char[] characters = ExtractAsciiAlphanumeric(text)
            .Take(RawCharacterLength)
            .ToArray();

        if (characters.Length == 0)
        {
            return string.Empty;
        }

        List<string> groups = [];
        for (int start = 0; start < characters.Length; start += 4)
        {
            int length = Math.Min(4, characters.Length - start);
            groups.Add(new string(characters, start, length));
        }

        return string.Join("-", groups);
    }

    private static List<char> ExtractAsciiAlphanumeric(string? text)
    {
        List<char> buffer = [];
        if (string.IsNullOrEmpty(text))
        {
            return buffer;
        }

        // Upper-casing first lets lowercase letters pass the range check below; other letters that
        // upper-case into A to Z, such as dotless i, also pass.
        string upper = text.ToUpperInvariant();
        foreach (char character in upper)
        {
            bool isDigit = character is >= '0' and <= '9';
            // Any character outside 0-9 and A-Z, including the dashes of an already formatted key,
            // is discarded.
            bool isUpperHex = character is >= 'A' and <= 'Z';
            if (isDigit || isUpperHex)
            {
                buffer.Add(character);
            }
        }

        return buffer;
    }
}
