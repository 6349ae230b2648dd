/*
 * Builds and cleans a per-document disk cache under an app-data root, with content in
 * <root>/<id>/v<version> and thumbnails in <root>/thumbs/<id>/v<version or "unknown">. Each path
 * getter creates its directory before returning it, so callers can write into it at once. Document
 * ids must parse as a long: the getters throw on anything else, while DeleteDocument just returns.
 * ResolveSafePath maps a slash-separated relative path under a root and throws if the result lands
 * outside that root.
 */
using System;
using System.IO;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// Shared on-disk cache layout for DocumentDownloader content and thumbnails.
/// </summary>
internal static class DocumentDownloaderCache
{
    public static string RootDirectory
    {
        get
        {
            // The root is recomputed and created on every access, so a deleted cache folder
            // reappears on the next call.
            var dir = Path.Combine(AppDataPaths.PelsaTraRoot, "DocumentDownloaderCache");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string GetDocumentVersionCacheDirectory(string documentId, int documentVersion)
    {
        // Only ids that parse as a 64-bit integer are used as a path segment; for example, id
        // "123" at version 2 gives <root>/123/v2.
        if (!long.TryParse(documentId, out _))
        {
            throw new InvalidDataException(LocalizedText.Get("DocumentServerService_DA162443C8"));
        }

        var documentDir = Path.Combine(RootDirectory, documentId, $"v{documentVersion}");
        Directory.CreateDirectory(documentDir);
        return documentDir;
    }

    /// <summary>
    /// Removes cached versions of this document other than <paramref name="documentVersion"/>.
    /// </summary>
    public static string GetDocumentVersionDirectoryRemovingOthers(string documentId, int documentVersion)
    {
        if (!long.TryParse(documentId, out _))
            throw new InvalidDataException(LocalizedText.Get("DocumentServerService_DA162443C8"));

        var docDir = Path.Combine(RootDirectory, documentId);
        Directory.CreateDirectory(docDir);

        var keepDir = Path.Combine(docDir, $"v{documentVersion}");
        Directory.CreateDirectory(keepDir);

        // Cleanup errors are swallowed and keepDir is still returned. A failing delete ends the
        // loop, so later old versions stay until the next call.
        try
        {
            // The "v*" pattern matches any subfolder starting with "v". Comparing full paths
            // case-insensitively keeps keepDir itself from being deleted.
            foreach (var vDir in Directory.EnumerateDirectories(docDir, "v*"))
            {
                if (!Path.GetFullPath(vDir).Equals(Path.GetFullPath(keepDir), StringComparison.OrdinalIgnoreCase))
                    Directory.Delete(vDir, recursive: true);
            }
        }
        catch
        {
            // Ignore old-version cleanup failures.
        }

        return keepDir;
    }

    public static string GetThumbnailDirectory(string documentId, int? documentVersion)
    {
        if (!long.TryParse(documentId, out _))
        {
            throw new InvalidDataException(LocalizedText.Get("DocumentServerService_DA162443C8"));
        }

        // A null version maps to the folder "vunknown", so thumbnails for unknown versions share
        // one directory.
        var versionSuffix = documentVersion?.ToString() ?? "unknown";
        var thumbDir = Path.Combine(RootDirectory, "thumbs", documentId, "v" + versionSuffix);
        Directory.CreateDirectory(thumbDir);
        return thumbDir;
    }

    public static void DeleteDocument(string documentId)
    {
        // Unlike the getters, an unparsable id is ignored rather than rejected.
        if (!long.TryParse(documentId, out _))
        {
            return;
        }

        try
        {
            var dir = Path.Combine(RootDirectory, documentId);
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
        catch
        {
            // Ignore cache cleanup failures.
        }

        // Thumbnails are removed in their own try block, so they are still deleted if removing the
        // content folder fails.
        try
        {
            var thumbDir = Path.Combine(RootDirectory, "thumbs", documentId);
            if (Directory.Exists(thumbDir))
            {
                Directory.Delete(thumbDir, recursive: true);
            }
        }
        catch
        {
            // Ignore cache cleanup failures.
        }
    }

    public static string ResolveSafePath(string rootDirectory, string relativePath)
    {
        ServerDocumentCodec.ValidateRelativePath(relativePath);
        // Trimming the trailing separator lets the check add exactly one. For example, root
        // "C:\cache\" becomes "C:\cache", and full must start with "C:\cache\". This rejects a
        // sibling like "C:\cache2\x", a "../x" escape, and a path resolving to the root itself.
        var root = Path.GetFullPath(rootDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(rootDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(LocalizedText.Get("DocumentServerService_80EB76C382"));
        }

        return full;
    }
}
