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
	public sealed class PsaExtensionTask : IBackgroundTask
	{
		private BackgroundTaskDeferral? _taskDeferral;
		private PrintSupportExtensionSession? _session;
		private int _completed;

		public void Run(IBackgroundTaskInstance task)
		{
			if (task == null)
				return;

			try
			{
				// The deferral is taken before anything else so the task stays alive after Run
				// returns; every exit path must reach CompleteTask or the task is never released.
				_taskDeferral = task.GetDeferral();
				task.Canceled += OnCanceled;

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

				_session.PrintTicketValidationRequested += OnPrintTicketValidationRequested;
				// Run returns here with the deferral still open, so ticket events keep arriving
				// until OnCanceled completes the task.
				_session.Start();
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
				// Completing in finally releases the request even if setting the status throws, so
				// the printing system is not left waiting.
				deferral.Complete();
			}
		}

		private void OnCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
		{
			CompleteTask();
		}

		private void CompleteTask()
		{
			// Interlocked.Exchange lets only the first caller run the cleanup, so a cancel that
			// races a failed start never completes the deferral twice.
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
				// The field is cleared in finally so a throwing Complete still leaves no deferral
				// behind.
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
