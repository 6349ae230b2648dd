/*
 * Defines the progress report passed along during document uploads, carrying completed and total
 * counts and a message, and an exception type for upload failures with an optional inner cause.
 */
using System;
using Windows.Storage;

namespace PelsaTra.VirtualPrinter;

public sealed class SelromexDocumentUploadProgress
{
    /// <summary>
    /// Values are stored exactly as passed, with no range check, so CompletedCount may be negative
    /// or exceed TotalCount.
    /// </summary>
    public SelromexDocumentUploadProgress(
        int completedCount,
        int totalCount,
        string message)
    {
        CompletedCount = completedCount;
        TotalCount = totalCount;
        Message = message;
    }

    public int CompletedCount { get; }

    public int TotalCount { get; }

    public string Message { get; }
}

public sealed class SelromexDocumentUploadException : Exception
{
    public SelromexDocumentUploadException(
        string message,
        Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
