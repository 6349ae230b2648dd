/*
 * Holds the favorites tree and builds it from server JSON. FavoriteServerCodec.Parse reads a JSON
 * object, with or without a "favorite" wrapper, and turns its "root" into FavoriteNode objects
 * recursively, with lenient handling of property case, value types and missing fields.
 * FavoriteTree then finds a directory by id, or the chain of directories leading to it, searching
 * only through directory nodes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// Children is filled for any kind, but tree searches never go below document nodes.
/// </summary>
internal sealed class FavoriteNode
{
    public string Id { get; init; } = "";
    public FavoriteNodeKind Kind { get; init; }
    public string Name { get; init; } = "";
    public long? DocumentId { get; init; }
    public IReadOnlyList<FavoriteNode> Children { get; init; } = Array.Empty<FavoriteNode>();
    public bool IsDirectory => Kind == FavoriteNodeKind.Directory;
}

internal sealed class FavoriteTree
{
    public const string RootDirectoryId = "root";

    /// <summary>
    /// The default root is an empty directory, so a tree parsed without a root still has something
    /// to navigate.
    /// </summary>
    public FavoriteNode Root { get; init; } = new()
    {
        Id = RootDirectoryId,
        Kind = FavoriteNodeKind.Directory,
        Name = "",
        Children = Array.Empty<FavoriteNode>(),
    };

    public string Version { get; init; } = "";

    /// <summary>
    /// The literal "root" always returns Root, even when a parsed root has another id. Otherwise a
    /// depth-first search returns the first match in child order, or null.
    /// </summary>
    public FavoriteNode? FindDirectory(string directoryId)
    {
        if (string.Equals(directoryId, RootDirectoryId, StringComparison.Ordinal))
            return Root;
        return FindDirectory(Root, directoryId);
    }

    /// <summary>
    /// Returns the directories from Root down to the target, inclusive; for root &gt; A &gt; B,
    /// asking for B gives [root, A, B]. An unknown id gives [Root] instead of an empty list.
    /// </summary>
    public IReadOnlyList<FavoriteNode> PathTo(string directoryId)
    {
        var path = new List<FavoriteNode>();
        return TryBuildPath(Root, directoryId, path) ? path : [Root];
    }

    private static FavoriteNode? FindDirectory(FavoriteNode node, string directoryId)
    {
        if (node.IsDirectory && string.Equals(node.Id, directoryId, StringComparison.Ordinal))
            return node;
        foreach (var child in node.Children)
        {
            if (!child.IsDirectory)
                continue;
            var found = FindDirectory(child, directoryId);
            if (found is not null)
                return found;
        }
        return null;
    }

    /// <summary>
    /// Backtracks: each node is added before its children are searched and removed if none match,
    /// so on success the list holds exactly the branch that was found.
    /// </summary>
    private static bool TryBuildPath(FavoriteNode node, string directoryId, List<FavoriteNode> path)
    {
        if (!node.IsDirectory)
            return false;

        path.Add(node);
        if (string.Equals(node.Id, directoryId, StringComparison.Ordinal))
            return true;

        foreach (var child in node.Children)
        {
            if (!child.IsDirectory)
                continue;
            if (TryBuildPath(child, directoryId, path))
                return true;
        }

        path.RemoveAt(path.Count - 1);
        return false;
    }
}

internal static class FavoriteServerCodec
{
    public static FavoriteTree Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var payloadElement = document.RootElement;
        if (payloadElement.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException(LocalizedText.Get("FavoriteModels_761A856CC6"));

        var version = ReadString(payloadElement, "version") ?? "";
        // The version always comes from the outer object, while "root" is looked up inside
        // "favorite" when that property exists.
        var dataElement = TryGetPropertyIgnoreCase(payloadElement, "favorite", out var nestedFavorite)
            ? nestedFavorite
            : payloadElement;

        // A missing or non-object root gives an empty tree rather than an error. Malformed JSON
        // still throws from JsonDocument.Parse.
        if (dataElement.ValueKind != JsonValueKind.Object ||
            !TryGetPropertyIgnoreCase(dataElement, "root", out var rootElement) ||
            rootElement.ValueKind != JsonValueKind.Object)
            return new FavoriteTree { Version = version };

        var root = ParseNode(rootElement);
        if (!root.IsDirectory)
            throw new InvalidDataException(LocalizedText.Get("FavoriteModels_335A965E67"));

        return new FavoriteTree
        {
            Root = root,
            Version = version,
        };
    }

    private static FavoriteNode ParseNode(JsonElement element)
    {
        // A missing id gets a new GUID, so such ids change on every parse and cannot be looked up
        // again.
        var nodeId = ReadString(element, "id") ?? Guid.NewGuid().ToString();
        // Only "document", in any letter case, makes a document; a missing or different kind means
        // a directory.
        var kind = string.Equals(ReadString(element, "kind") ?? "directory", "document", StringComparison.OrdinalIgnoreCase)
            ? FavoriteNodeKind.Document
            : FavoriteNodeKind.Directory;
        var name = ReadString(element, "name") ?? "";
        long? documentId = null;
        // Accepts an integer number or a numeric string, so 42 and "42" both give 42; 4.5 or "x"
        // leaves the id null.
        if (TryGetPropertyIgnoreCase(element, "documentID", out var documentIdElement))
        {
            if (documentIdElement.ValueKind == JsonValueKind.Number && documentIdElement.TryGetInt64(out var value))
                documentId = value;
            else if (documentIdElement.ValueKind == JsonValueKind.String &&
                     long.TryParse(documentIdElement.GetString(), out value))
                documentId = value;
        }

        var children = new List<FavoriteNode>();
        if (TryGetPropertyIgnoreCase(element, "children", out var childrenElement) &&
            childrenElement.ValueKind == JsonValueKind.Array)
        {
            // Non-object array items are skipped without error; the recursion is as deep as the
            // JSON nesting.
            foreach (var child in childrenElement.EnumerateArray())
            {
                if (child.ValueKind == JsonValueKind.Object)
                    children.Add(ParseNode(child));
            }
        }

        return new FavoriteNode
        {
            Id = nodeId,
            Kind = kind,
            Name = name,
            DocumentId = documentId,
            Children = children,
        };
    }

    /// <summary>
    /// Numbers are returned as their raw text, so an id of 7 reads as "7"; other kinds give null.
    /// </summary>
    private static string? ReadString(JsonElement element, string propertyName)
    {
        if (!TryGetPropertyIgnoreCase(element, propertyName, out var value))
            return null;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
    }

    /// <summary>
    /// An exact-case match is tried first, then a case-insensitive scan where the first match wins.
    /// The element must be an object, which every caller makes sure of.
    /// </summary>
    private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
    {
        if (element.TryGetProperty(propertyName, out value))
            return true;

        foreach (var property in element.EnumerateObject())
        {
            if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                continue;
            value = property.Value;
            return true;
        }

        value = default;
        return false;
    }
}
