// Plays the Windows print system's part for the workflow tasks: raises one virtual-printer job
// with the file's content through PsaVirtualPrinterTask and prints the submitted status, then one
// print-ticket validation through PsaExtensionTask and prints its status.
//
//   mono out/PrintWorkflowHost.exe <file.pdf|file.oxps> [title] [Portrait|Landscape]
using PelsaTra.VirtualPrinter.Workflow;
using Windows.ApplicationModel.Background;
using Windows.Data.Xml.Dom;
using Windows.Graphics.Printing.PrintSupport;
using Windows.Graphics.Printing.PrintTicket;
using Windows.Graphics.Printing.Workflow;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: PrintWorkflowHost <file.pdf|file.oxps> [title] [Portrait|Landscape]");
    return 2;
}

string path = Path.GetFullPath(args[0]);
string contentType = Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/oxps";
string title = args.Length > 1 ? args[1] : Path.GetFileNameWithoutExtension(path);
string orientation = args.Length > 2 ? args[2] : "Portrait";

XmlDocument ticketXml = new();
ticketXml.LoadXml(
    "<psf:PrintTicket xmlns:psf=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework\" " +
    "xmlns:psk=\"http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords\" version=\"1\">" +
    $"<psf:Feature name=\"psk:PageOrientation\"><psf:Option name=\"psk:{orientation}\" /></psf:Feature></psf:PrintTicket>");

TaskCompletionSource<PrintWorkflowSubmittedStatus> submitted = new();
PrintWorkflowVirtualPrinterDataAvailableEventArgs job = new(
    new PrintWorkflowPdlSourceContent(contentType, path),
    new PrintWorkflowConfiguration(title, Guid.NewGuid().ToString(), "PrintWorkflowHost"),
    new WorkflowPrintTicket(ticketXml),
    submitted.SetResult);
TaskInstance printerTask = new(new PrintWorkflowVirtualPrinterTriggerDetails(new PrintWorkflowVirtualPrinterSession(job)));
new PsaVirtualPrinterTask().Run(printerTask);
Console.WriteLine($"Submitted status: {await submitted.Task}");
await printerTask.Finished.Task;

TaskCompletionSource<WorkflowPrintTicketValidationStatus?> validated = new();
TaskInstance extensionTask = new(new PrintSupportExtensionTriggerDetails(new PrintSupportExtensionSession(
    new PrintSupportPrintTicketValidationRequestedEventArgs(validated.SetResult))));
new PsaExtensionTask().Run(extensionTask);
Console.WriteLine($"Print ticket validation status: {(await validated.Task)?.ToString() ?? "none"}");
// The session ends with the print job: the system cancels the extension task.
extensionTask.Cancel();
await extensionTask.Finished.Task;
return submitted.Task.Result == PrintWorkflowSubmittedStatus.Succeeded ? 0 : 1;

/// <summary>The system's side of one run of a background task.</summary>
internal sealed class TaskInstance(object triggerDetails) : IBackgroundTaskInstance
{
    public TaskCompletionSource<bool> Finished { get; } = new();

    public object TriggerDetails { get; } = triggerDetails;

    public event BackgroundTaskCanceledEventHandler? Canceled;

    public BackgroundTaskDeferral GetDeferral() => new(() => Finished.TrySetResult(true));

    public void Cancel() => Canceled?.Invoke(this, BackgroundTaskCancellationReason.Abort);
}
