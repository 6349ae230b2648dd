// Stand-in for Windows.Graphics.Printing.Workflow.PrintWorkflowPdlSourceContent (Windows Runtime):
// the job's document, spooled by the print system into a file.
using Windows.Storage;
using Windows.Storage.Streams;

namespace Windows.Graphics.Printing.Workflow;

public sealed class PrintWorkflowPdlSourceContent(string contentType, string spoolFilePath)
{
    public string ContentType { get; } = contentType;

    public Task<StorageFile> GetContentFileAsync() => StorageFile.GetFileFromPathAsync(spoolFilePath);

    public IInputStream GetInputStream() => new StreamRandomAccessStream(File.OpenRead(spoolFilePath));
}
