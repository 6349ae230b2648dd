using Windows.ApplicationModel.Background;
using Windows.Graphics.Printing.PrintSupport;
using Windows.Graphics.Printing.Workflow;
using System;
using System.Threading;

namespace PelsaTra.VirtualPrinter.Workflow
{
  /// <summary>
  /// Minimal Print Support background task.
  /// Handles the PrintTicketValidationRequested event by marking the ticket
  /// as resolved so the workflow proceeds.
  /// </summary>
  public sealed class PsaVirtualPrinterTask : IBackgroundTask
  {
    private BackgroundTaskDeferral _taskDeferral;
    private PrintSupportExtensionSession _session;
    private int _completed;

    public void Run(IBackgroundTaskInstance task)
    {
      if (task == null)
        return;

      try
      {
        // Taken first so that the background task outlives Run; without a matching Complete
        // through CompleteTask the task is never released.
        _taskDeferral = task.GetDeferral();
        task.Canceled += OnCanceled;

        // Any other trigger has no session to serve, so the task ends at once instead of holding
        // its deferral.
        if (task.TriggerDetails is not PrintSupportExtensionTriggerDetails details)
        {
          CompleteTask();
          return;
        }

        _session = details.Session;
        if (_session == null)
        {
          CompleteTask();
          return;
        }

        // The handler is attached before Start so a validation request raised as soon as the
        // session starts is not missed.
        _session.PrintTicketValidationRequested += OnPrintTicketValidationRequested;
        _session.Start();
        // Don't call CompleteTask here - keep the task alive to receive events
        // Task will be completed when the session ends or is canceled
      }
      catch (Exception)
      {
        CompleteTask();
      }
    }


    /// <summary>
    /// Always accept the print ticket so the workflow can continue.
    /// </summary>
    private void OnPrintTicketValidationRequested(
      PrintSupportExtensionSession sender,
      PrintSupportPrintTicketValidationRequestedEventArgs e)
    {
      var deferral = e.GetDeferral();

      try
      {
        // Mark ticket as valid - print the document as-is
        e.SetPrintTicketValidationStatus(WorkflowPrintTicketValidationStatus.Resolved);
      }
      catch (Exception) { }
      finally
      {
        // Called in finally so the request is always released, even when setting the validation
        // status fails.
        deferral.Complete();
      }
    }

    private void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
    {
      CompleteTask();
    }

    private void CompleteTask()
    {
      // Only the first caller passes this gate, so cancellation and a start failure cannot both
      // unhook the handler or complete the deferral.
      if (Interlocked.Exchange(ref _completed, 1) != 0)
        return;

      if (_session != null)
      {
        try
        {
          _session.PrintTicketValidationRequested -= OnPrintTicketValidationRequested;
        }
        catch { }
      }
      _session = null;

      try
      {
        _taskDeferral?.Complete();
      }
      catch { }
      finally
      {
        _taskDeferral = null;
      }
    }
  }
}
