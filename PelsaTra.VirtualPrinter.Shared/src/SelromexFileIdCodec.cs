using System.Text;

namespace PelsaTra.VirtualPrinter;

/// <summary>
/// Encodes a relative file path into a Selromex <c>document_files</c> file ID:
/// <c>_</c> becomes <c>_5F</c> and <c>/</c> becomes <c>_2F</c>.
/// </summary>
public static class SelromexFileIdCodec
{
    public static string Encode(string relativePath)
    {
        ArgumentNullException.ThrowIfNull(relativePath);

        // The extra capacity covers some of the growth from two-character expansions.
        StringBuilder builder = new(relativePath.Length + 16);
        foreach (char character in relativePath)
        {
            switch (character)
            {
                case '/':
                    builder.Append("_2F");
                    break;
                // Escaping the escape character keeps encoding reversible: "a_2F" becomes
                // "a_5F2F", never colliding with "a/".
                case '_':
                    builder.Append("_5F");
                    break;
                default:
                    builder.Append(character);
                    break;
            }
        }

        return builder.ToString();
    }
}
