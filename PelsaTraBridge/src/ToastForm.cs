/*
 * Shows a borderless, topmost print-progress toast that never takes focus, plus a tray icon that
 * can bring it back. A timer polls the status store, and any status with a new update id goes to
 * ApplyStatus. ApplyStatus keeps per-job state: the current and dismissed job ids, the UI phase,
 * progress that only rises, and the auto-hide and close deadlines. It then refreshes the labels
 * and progress bar and decides whether to show the window. The pin, close and tray-click handlers
 * change the same flags that gate auto-hide and automatic reveal, and a successful completion
 * closes the form two seconds later.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelsaTra.VirtualPrinter;
internal sealed class ToastForm : Form
{
    /// <summary>
    /// Counted from the UpdatedAtUtc of the job's first status. An unpinned toast still in the PSA
    /// stages after this time is hidden. The value is also used as the tooltip pop-up duration.
    /// </summary>
    private const int SlowPsaAutoHideMilliseconds = 5000;
    /// <summary>
    /// Counted from the moment a successful completion is applied, not from the status timestamp.
    /// </summary>
    private const int CompletionDisplayMilliseconds = 2000;
    /// <summary>
    /// The timer switches between these two intervals at the end of every poll, depending on
    /// whether the toast is visible.
    /// </summary>
    private const int VisiblePollMilliseconds = 120;
    private const int HiddenPollMilliseconds = 500;
    private readonly WindowSizing.ToastGeometry _geometry;
    private readonly int _iconButtonSize;
    private readonly int _titleSingleLineHeight;
    private readonly int _titleTwoLineHeight;
    private readonly int _messageSingleLineHeight;
    private readonly TwoLineEllipsisLabel _jobLabel;
    private readonly TwoLineEllipsisLabel _messageLabel;
    private readonly ToastProgressIndicator _progressIndicator;
    /// <summary>
    /// These row styles are kept so the title and message rows can switch between one-line and
    /// two-line heights after construction.
    /// </summary>
    private readonly RowStyle _titleRowStyle;
    private readonly RowStyle _messageRowStyle;
    private readonly ToastIconButton _pinButton;
    private readonly ToolTip _toolTip;
    private readonly System.Windows.Forms.Timer _timer;
    private readonly Icon _trayIconImage;
    private readonly NotifyIcon _trayIcon;
    /// <summary>
    /// Set only on successful completion. A new job or an error status clears it, and reaching it
    /// closes the form.
    /// </summary>
    private DateTimeOffset? _closeAtUtc;
    /// <summary>
    /// Within one job this value only rises. An error status is the only case where it can drop
    /// back to the reported value.
    /// </summary>
    private int _displayedProgressPercent;
    private ToastUiPhase _uiPhase = ToastUiPhase.Preparing;
    private bool _pinned;
    /// <summary>
    /// Set by auto-hide and by dismissal. While it is set, statuses for the same job do not reveal
    /// the toast, except for errors that were not dismissed.
    /// </summary>
    private bool _automaticRevealSuppressed;
    private bool _currentJobCompleted;
    /// <summary>
    /// Stays false while the job is in one of the stages listed in IsPsaWorkflowStage. Auto-hide
    /// only applies during that time.
    /// </summary>
    private bool _psaPhaseFinished;
    private string _lastUpdateId = string.Empty;
    private string _currentJobId = string.Empty;
    /// <summary>
    /// Holds the job id the user closed. A status that starts a new job clears it, as does a tray
    /// click.
    /// </summary>
    private string _dismissedJobId = string.Empty;
    private string _lastPageStatusText = string.Empty;
    /// <summary>
    /// MinValue means no status has been applied for this job yet, so the out-of-order check is
    /// skipped.
    /// </summary>
    private DateTimeOffset _lastStatusUpdatedAtUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// MaxValue means auto-hide stays off until a status with a job id sets a real deadline.
    /// </summary>
    private DateTimeOffset _psaAutoHideAtUtc = DateTimeOffset.MaxValue;

    /// <summary>
    /// Builds a two-row root, with the content filling the top and a fixed-height progress row
    /// below it. The content is a six-row table: header, gap, title, gap, message, and a filler row
    /// that takes the rest.
    /// </summary>
    public ToastForm(PrintToastStatus initialStatus, WindowSizing.ToastGeometry geometry)
    {
        _geometry = geometry;
        SetStyle(
            ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer |
            ControlStyles.UserPaint |
            ControlStyles.ResizeRedraw,
            true);
        DoubleBuffered = true;
        AutoScaleMode = AutoScaleMode.None;
        AutoSize = false;
        Font = new Font("Yu Gothic UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Color.FromArgb(31, 43, 59);
        ForeColor = Color.White;
        Opacity = 0.97;
        _iconButtonSize = geometry.ActionButtonSize;
        _titleSingleLineHeight = geometry.TitleSingleLineHeight;
        _titleTwoLineHeight = geometry.TitleTwoLineHeight;
        _messageSingleLineHeight = geometry.MessageRowHeight;
        Padding = geometry.OuterPadding;
        ClientSize = geometry.ClientSize;

        var contentRoot = new DoubleBufferedTableLayoutPanel
        {
            AutoSize = false,
            BackColor = Color.Transparent,
            ColumnCount = 1,
            RowCount = 2,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        contentRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        contentRoot.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        contentRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, geometry.ProgressRowHeight));

        var layout = new DoubleBufferedTableLayoutPanel
        {
            AutoSize = false,
            BackColor = Color.Transparent,
            ColumnCount = 1,
            RowCount = 6,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, _iconButtonSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, geometry.InterRowGap));
        _titleRowStyle = new RowStyle(SizeType.Absolute, _titleSingleLineHeight);
        layout.RowStyles.Add(_titleRowStyle);
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, geometry.InterRowGap));
        _messageRowStyle = new RowStyle(SizeType.Absolute, _messageSingleLineHeight);
        layout.RowStyles.Add(_messageRowStyle);
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var header = new DoubleBufferedTableLayoutPanel
        {
            AutoSize = false,
            BackColor = Color.Transparent,
            ColumnCount = 3,
            RowCount = 1,
            Dock = DockStyle.Fill,
            Margin = Padding.Empty,
            Padding = Padding.Empty
        };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _iconButtonSize));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, _iconButtonSize));
        header.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        // The pin button only toggles the pin. The close button hides the toast for the current
        // job without closing the form.
        _pinButton = new ToastIconButton(MaterialNavIcon.PushPin, geometry.IconGlyphInset, geometry.IconHoverInset) { AccessibleName = LocalizedText.PinToast, Dock = DockStyle.Fill, Margin = Padding.Empty };
        _pinButton.Click += (_, _) => TogglePinned();
        var headerSpacer = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Color.Transparent };
        var closeButton = new ToastIconButton(MaterialNavIcon.Close, geometry.IconGlyphInset, geometry.IconHoverInset) { AccessibleName = LocalizedText.Close, Dock = DockStyle.Fill, Margin = Padding.Empty };
        closeButton.Click += (_, _) => DismissCurrentJob();
        header.Controls.Add(_pinButton, 0, 0);
        header.Controls.Add(headerSpacer, 1, 0);
        header.Controls.Add(closeButton, 2, 0);

        _jobLabel = new TwoLineEllipsisLabel
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Font = new Font("Yu Gothic UI", 10.5f, FontStyle.Bold, GraphicsUnit.Point),
            Margin = geometry.TextMargin,
            Padding = Padding.Empty,
            VisualInset = geometry.VisualContentInset,
            LogicalSingleLineReferenceHeight = _titleSingleLineHeight
        };

        _messageLabel = new TwoLineEllipsisLabel
        {
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(220, 231, 241),
            BackColor = Color.Transparent,
            Font = new Font("Yu Gothic UI", 9.3f, FontStyle.Regular, GraphicsUnit.Point),
            Margin = geometry.TextMargin,
            Padding = Padding.Empty,
            VisualInset = geometry.VisualContentInset,
            LogicalSingleLineReferenceHeight = _messageSingleLineHeight
        };

        _progressIndicator = new ToastProgressIndicator
        {
            Dock = DockStyle.Fill,
            Margin = geometry.ProgressMargin,
            VisualInset = geometry.VisualProgressInset,
            BarHeight = geometry.ProgressBarHeight
        };

        layout.Controls.Add(header, 0, 0);
        layout.Controls.Add(_jobLabel, 0, 2);
        layout.Controls.Add(_messageLabel, 0, 4);
        contentRoot.Controls.Add(layout, 0, 0);
        contentRoot.Controls.Add(_progressIndicator, 0, 1);
        Controls.Add(contentRoot);

        _toolTip = new ToolTip { InitialDelay = 350, ReshowDelay = 100, AutoPopDelay = SlowPsaAutoHideMilliseconds, ShowAlways = true };
        _toolTip.SetToolTip(_pinButton, LocalizedText.PinToast);
        _toolTip.SetToolTip(closeButton, LocalizedText.Close);

        // The form owns both the icon and the tray NotifyIcon and disposes them in OnFormClosed.
        _trayIconImage = AppIconLoader.Load();
        _trayIcon = new NotifyIcon
        {
            Icon = _trayIconImage,
            Text = LocalizedText.PrinterName,
            Visible = true
        };
        // A left click pins and shows the toast right away. Activation is posted with BeginInvoke
        // so that it runs after the click handling has returned.
        _trayIcon.MouseClick += (_, eventArgs) =>
        {
            if (eventArgs.Button == MouseButtons.Left)
            {
                ShowFromTray();
                BeginInvoke(new Action(ActivateAfterTrayClick));
            }
        };

        // Applied with reveal false, so the constructor itself never shows the window. It also
        // records the update id, so the first poll does not apply the same status again.
        ApplyStatus(initialStatus, reveal: false);

        // Started last so the first tick sees fully built controls and the initial state.
        _timer = new System.Windows.Forms.Timer { Interval = VisiblePollMilliseconds };
        _timer.Tick += (_, _) => PollStatusAndLifetime();
        _timer.Start();
    }

    /// <summary>
    /// Together with WS_EX_NOACTIVATE, this lets the window be shown without taking focus from the
    /// user's application. WS_EX_TOOLWINDOW keeps it out of the taskbar and Alt+Tab.
    /// </summary>
    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        get
        {
            var createParams = base.CreateParams;
            createParams.ExStyle |= NativeMethods.WS_EX_TOOLWINDOW | NativeMethods.WS_EX_NOACTIVATE;
            createParams.ClassStyle |= NativeMethods.CS_DROPSHADOW;
            return createParams;
        }
    }

    /// <summary>
    /// The labels have their real widths only once the window is shown, so the one-line or two-line
    /// choice is recomputed here.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        PositionAtBottomRight();
        UpdateJobTitleLayout(_jobLabel.Text);
        UpdateMessageLayout(_messageLabel.Text);
    }

    /// <summary>
    /// Setting ClientSize in the constructor raises this before the labels and row styles are
    /// assigned, which is why the null checks are needed.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        UpdateRoundedRegion();
        if (_jobLabel != null && _titleRowStyle != null)
        {
            UpdateJobTitleLayout(_jobLabel.Text);
        }
        if (_messageLabel != null && _messageRowStyle != null)
        {
            UpdateMessageLayout(_messageLabel.Text);
        }
        if (Visible)
        {
            PositionAtBottomRight();
        }
    }

    /// <summary>
    /// Stops the timer before disposing it so no tick runs against disposed controls. Hiding the
    /// tray icon first removes it from the notification area right away.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _timer.Stop();
        _timer.Dispose();
        _toolTip.Dispose();
        _trayIcon.Visible = false;
        _trayIcon.Dispose();
        _trayIconImage.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var borderPen = new Pen(Color.FromArgb(75, 94, 116));
        // Subtracting one keeps the right and bottom edges inside the client area, and Math.Max
        // stops a zero-size window from giving a negative size.
        e.Graphics.DrawRectangle(borderPen, 0, 0, Math.Max(0, ClientSize.Width - 1), Math.Max(0, ClientSize.Height - 1));
    }

    /// <summary>
    /// Applies any new status first, so a completion can set _closeAtUtc. After Close the method
    /// returns at once so the timer is not touched again.
    /// </summary>
    private void PollStatusAndLifetime()
    {
        var status = PrintToastStatusStore.TryRead();
        if (status != null && !string.IsNullOrWhiteSpace(status.UpdateId) && !string.Equals(status.UpdateId, _lastUpdateId, StringComparison.Ordinal))
        {
            ApplyStatus(status, reveal: true);
        }

        var now = DateTimeOffset.UtcNow;
        if (_closeAtUtc.HasValue && now >= _closeAtUtc.Value)
        {
            Close();
            return;
        }

        // Hides an unpinned, visible toast whose job is still in the PSA stages past its deadline.
        // It also sets the suppression flag so later statuses for the same job do not pop it back
        // up.
        if (!_pinned && Visible && !_psaPhaseFinished && now >= _psaAutoHideAtUtc)
        {
            _automaticRevealSuppressed = true;
            Hide();
        }

        _timer.Interval = Visible ? VisiblePollMilliseconds : HiddenPollMilliseconds;
    }

    private void ApplyStatus(PrintToastStatus status, bool reveal)
    {
        var statusJobId = status.JobId ?? string.Empty;
        // A job counts as new only when it has a non-blank id that differs from the current one. A
        // status with a blank job id never starts a new job.
        var statusIsNewJob = !string.IsNullOrWhiteSpace(statusJobId)
            && !string.Equals(statusJobId, _currentJobId, StringComparison.Ordinal);
        // For the same job, a status older than the last one applied is dropped. For example, a
        // status at 10:00:03 arriving after one at 10:00:05 is ignored.
        if (!statusIsNewJob && _lastStatusUpdatedAtUtc != DateTimeOffset.MinValue && status.UpdatedAtUtc < _lastStatusUpdatedAtUtc)
        {
            return;
        }

        // Resets all per-job state, including pin, dismissal, phase and progress. The auto-hide
        // deadline is restarted from this status's time.
        if (statusIsNewJob)
        {
            _currentJobId = statusJobId;
            _dismissedJobId = string.Empty;
            _lastPageStatusText = string.Empty;
            _lastStatusUpdatedAtUtc = DateTimeOffset.MinValue;
            _displayedProgressPercent = 0;
            _uiPhase = ToastUiPhase.Preparing;
            _automaticRevealSuppressed = false;
            _currentJobCompleted = false;
            _psaPhaseFinished = !IsPsaWorkflowStage(status.Stage);
            _psaAutoHideAtUtc = status.UpdatedAtUtc.AddMilliseconds(SlowPsaAutoHideMilliseconds);
            _closeAtUtc = null;
            SetPinned(false);
            _trayIcon.Visible = true;
            _toolTip.SetToolTip(_messageLabel, string.Empty);
        }
        else if (string.IsNullOrWhiteSpace(_currentJobId) && !string.IsNullOrWhiteSpace(statusJobId))
        {
            _currentJobId = statusJobId;
            _psaPhaseFinished = !IsPsaWorkflowStage(status.Stage);
            _psaAutoHideAtUtc = status.UpdatedAtUtc.AddMilliseconds(SlowPsaAutoHideMilliseconds);
        }

        _lastUpdateId = status.UpdateId;
        _lastStatusUpdatedAtUtc = status.UpdatedAtUtc;
        // Error wins over completion: a status with both IsCompleted and IsError set goes to the
        // error branch and schedules no close.
        var completedSuccessfully = status.IsCompleted && !status.IsError;
        if (completedSuccessfully)
        {
            _currentJobCompleted = true;
            _psaPhaseFinished = true;
            _uiPhase = ToastUiPhase.Completed;
            _automaticRevealSuppressed = false;
            SetPinned(false);
            _trayIcon.Visible = true;
        }
        else if (status.IsError)
        {
            _uiPhase = ToastUiPhase.Error;
            _currentJobCompleted = true;
            _psaPhaseFinished = true;
            _automaticRevealSuppressed = false;
            _closeAtUtc = null;
            _trayIcon.Visible = true;
            _toolTip.SetToolTip(_messageLabel, string.Empty);
        }
        else
        {
            FinishPsaPhaseIfNeeded(status);
            if (string.Equals(status.Stage, "uploading", StringComparison.Ordinal))
            {
                _uiPhase = ToastUiPhase.Uploading;
            }
            else if (IsPageProcessingStatus(status))
            {
                _uiPhase = ToastUiPhase.Pages;
                _lastPageStatusText = LocalizedText.PageProcessingText(status.CurrentPage!.Value, status.TotalPages!.Value);
            }
            else if (_uiPhase is not ToastUiPhase.Pages and not ToastUiPhase.Uploading)
            {
                _uiPhase = ToastUiPhase.Preparing;
            }
        }

        // BuildStatusText reads _uiPhase, so it has to run after the phase is decided above.
        var jobText = BuildJobHeading(status);
        var messageText = BuildStatusText(status);
        // Label text is only reassigned when it changes, which avoids a relayout on every poll.
        if (!string.Equals(_jobLabel.Text, jobText, StringComparison.Ordinal))
        {
            _jobLabel.Text = jobText;
            UpdateJobTitleLayout(jobText);
            _toolTip.SetToolTip(_jobLabel, jobText);
        }

        if (!string.Equals(_messageLabel.Text, messageText, StringComparison.Ordinal))
        {
            _messageLabel.Text = messageText;
            UpdateMessageLayout(messageText);
            // The message tooltip is set only for errors, so a long error can be read in full. A
            // new job or a new error clears it.
            if (status.IsError)
            {
                _toolTip.SetToolTip(_messageLabel, messageText);
            }
        }

        // Example: with 60 shown, a report of 40 still shows 60, but an error reporting 40 shows
        // 40. A null report counts as 0, and 130 is clamped to 100.
        var reportedProgress = Math.Clamp(status.ProgressPercent ?? 0, 0, 100);
        var displayedProgress = status.IsError
            ? reportedProgress
            : Math.Max(_displayedProgressPercent, reportedProgress);
        _displayedProgressPercent = displayedProgress;
        if (_progressIndicator.Value != displayedProgress)
        {
            _progressIndicator.Value = displayedProgress;
        }

        _progressIndicator.IsError = status.IsError;

        // Completion is shown whenever reveal is requested, even after a dismissal. The early
        // return skips the general reveal rules below.
        if (completedSuccessfully)
        {
            if (reveal && !Visible)
            {
                Show();
            }

            if (Visible)
            {
                PositionAtBottomRight();
            }

            _closeAtUtc = DateTimeOffset.UtcNow.AddMilliseconds(CompletionDisplayMilliseconds);
            return;
        }

        // A new job always surfaces. Otherwise the toast surfaces only if it is neither suppressed
        // nor dismissed. An error can override suppression but not dismissal. For example, an
        // error after auto-hide reveals the toast, while an error after the close button does not.
        var dismissedForCurrentJob = !string.IsNullOrWhiteSpace(_dismissedJobId)
            && string.Equals(_dismissedJobId, _currentJobId, StringComparison.Ordinal);
        var shouldReveal = status.IsError && !dismissedForCurrentJob;
        var canSurfaceCurrentJob = statusIsNewJob
            || (!_automaticRevealSuppressed && !dismissedForCurrentJob);
        shouldReveal = shouldReveal || canSurfaceCurrentJob;
        if (reveal && shouldReveal && !Visible)
        {
            Show();
            PositionAtBottomRight();
        }
    }

    /// <summary>
    /// The first status outside the PSA stages ends that phase. If that status is stamped at or
    /// after the deadline, an unpinned visible toast is hidden here, because the poll's check stops
    /// running once the phase has ended.
    /// </summary>
    private void FinishPsaPhaseIfNeeded(PrintToastStatus status)
    {
        if (_psaPhaseFinished || IsPsaWorkflowStage(status.Stage))
        {
            return;
        }

        _psaPhaseFinished = true;
        if (!_pinned && Visible && status.UpdatedAtUtc >= _psaAutoHideAtUtc)
        {
            _automaticRevealSuppressed = true;
            Hide();
        }
    }

    /// <summary>
    /// Any other stage, including null, counts as outside the PSA workflow.
    /// </summary>
    private static bool IsPsaWorkflowStage(string stage)
    {
        return stage switch
        {
            "pdl-available" => true,
            "capturing-pdl" => true,
            "pdl-captured" => true,
            "converting-pdf" => true,
            "pdf-ready" => true,
            "launching-bridge" => true,
            _ => false
        };
    }

    /// <summary>
    /// Needs both counts to be positive, so the page text never shows a page 0 or a total of 0.
    /// </summary>
    private bool IsPageProcessingStatus(PrintToastStatus status)
    {
        return string.Equals(status.Stage, "creating-thumbnails", StringComparison.Ordinal)
            && status.CurrentPage.HasValue && status.CurrentPage.Value > 0
            && status.TotalPages.HasValue && status.TotalPages.Value > 0;
    }

    private string BuildStatusText(PrintToastStatus status)
    {
        return _uiPhase switch
        {
            ToastUiPhase.Error => string.IsNullOrWhiteSpace(status.Message) ? LocalizedText.PrintFailedMessage : status.Message.Trim(),
            ToastUiPhase.Completed => LocalizedText.PrintCompletedMessage,
            ToastUiPhase.Uploading => LocalizedText.PrintUploadingMessage,
            ToastUiPhase.Pages => string.IsNullOrWhiteSpace(_lastPageStatusText) ? LocalizedText.PrintPreparingStatus : _lastPageStatusText,
            _ => LocalizedText.PrintPreparingStatus
        };
    }

    /// <summary>
    /// Uses the job title first, then text naming the source application, then a generic preparing
    /// title. The first two are trimmed.
    /// </summary>
    private static string BuildJobHeading(PrintToastStatus status)
    {
        if (!string.IsNullOrWhiteSpace(status.JobTitle))
        {
            return status.JobTitle.Trim();
        }

        if (!string.IsNullOrWhiteSpace(status.SourceApplicationName))
        {
            return LocalizedText.PrintFromApplication(status.SourceApplicationName.Trim());
        }

        return LocalizedText.PrintPreparingTitle;
    }

    private void TogglePinned()
    {
        SetPinned(!_pinned);
    }

    /// <summary>
    /// Keeps the pin flag, the button's active look, its accessible name and its tooltip in step
    /// with each other.
    /// </summary>
    private void SetPinned(bool value)
    {
        _pinned = value;
        _pinButton.IsActive = value;
        _pinButton.AccessibleName = value ? LocalizedText.UnpinToast : LocalizedText.PinToast;
        _toolTip.SetToolTip(_pinButton, value ? LocalizedText.UnpinToast : LocalizedText.PinToast);
    }

    /// <summary>
    /// Records the current job as dismissed, so later statuses for that job stay hidden until a new
    /// job or a tray click.
    /// </summary>
    private void DismissCurrentJob()
    {
        SetPinned(false);
        _dismissedJobId = _currentJobId;
        _automaticRevealSuppressed = true;
        Hide();
    }

    /// <summary>
    /// A job that completed successfully is not reopened, but an error can still be. Opening from
    /// the tray pins the toast so auto-hide leaves it visible.
    /// </summary>
    private void ShowFromTray()
    {
        if (_currentJobCompleted && _uiPhase != ToastUiPhase.Error)
        {
            return;
        }

        _dismissedJobId = string.Empty;
        _automaticRevealSuppressed = false;
        SetPinned(true);
        if (!Visible)
        {
            Show();
        }

        PositionAtBottomRight();
    }

    /// <summary>
    /// The posted call may run after the toast has closed or been hidden, so those cases return.
    /// Any exception from Activate is ignored.
    /// </summary>
    private void ActivateAfterTrayClick()
    {
        if (IsDisposed || !Visible)
        {
            return;
        }

        try
        {
            Activate();
        }
        catch (Exception)
        {
        }
    }

    private void UpdateJobTitleLayout(string text)
    {
        var textWidth = _jobLabel.ClientSize.Width;
        if (textWidth <= 0)
        {
            textWidth = Math.Max(1, ClientSize.Width - Padding.Horizontal - _geometry.TitleFallbackSideAllowance);
        }

        var useTwoLines = _jobLabel.RequiresTwoLines(text, textWidth);
        var targetHeight = useTwoLines
            ? Math.Max(_titleTwoLineHeight, _titleSingleLineHeight + _jobLabel.GetLineAdvanceHeight())
            : _titleSingleLineHeight;
        if (_jobLabel.UseTwoLines == useTwoLines && Math.Abs(_titleRowStyle.Height - targetHeight) < 0.5F)
        {
            return;
        }

        SuspendLayout();
        _jobLabel.UseTwoLines = useTwoLines;
        _titleRowStyle.Height = targetHeight;
        ResumeLayout(true);
    }

    /// <summary>
    /// The two-line height is the single-line height plus one line advance. For example, 20 plus 16
    /// gives 36. The width fallback uses the title's side allowance.
    /// </summary>
    private void UpdateMessageLayout(string text)
    {
        var textWidth = _messageLabel.ClientSize.Width;
        if (textWidth <= 0)
        {
            textWidth = Math.Max(1, ClientSize.Width - Padding.Horizontal - _geometry.TitleFallbackSideAllowance);
        }

        var useTwoLines = _messageLabel.RequiresTwoLines(text, textWidth);
        var targetHeight = useTwoLines
            ? Math.Max(_messageSingleLineHeight, _messageSingleLineHeight + _messageLabel.GetLineAdvanceHeight())
            : _messageSingleLineHeight;
        if (_messageLabel.UseTwoLines == useTwoLines && Math.Abs(_messageRowStyle.Height - targetHeight) < 0.5F)
        {
            return;
        }

        SuspendLayout();
        _messageLabel.UseTwoLines = useTwoLines;
        _messageRowStyle.Height = targetHeight;
        ResumeLayout(true);
    }

    private void PositionAtBottomRight()
    {
        // Uses the primary screen, or the screen under the cursor if there is none. Example: right
        // 1920, bottom 1040, size 360 by 140 and margin 12 give location (1548, 888).
        var workingArea = (Screen.PrimaryScreen ?? Screen.FromPoint(Cursor.Position)).WorkingArea;
        var margin = _geometry.ScreenMargin;
        Location = new Point(workingArea.Right - Width - margin, workingArea.Bottom - Height - margin);
    }

    private void UpdateRoundedRegion()
    {
        if (Width <= 0 || Height <= 0)
        {
            return;
        }

        // The diameter is at least 4 even if the radius is smaller. The minus one on the right and
        // bottom arcs keeps them inside the window bounds.
        var diameter = Math.Max(2, _geometry.CornerRadius) * 2;
        var bounds = new Rectangle(0, 0, Width, Height);
        using var path = new System.Drawing.Drawing2D.GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter - 1, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter - 1, bounds.Bottom - diameter - 1, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter - 1, diameter, diameter, 90, 90);
        path.CloseFigure();

        // The new region is assigned before the old one is disposed, so the form is never left
        // holding a disposed region.
        var oldRegion = Region;
        Region = new Region(path);
        oldRegion?.Dispose();
    }

    /// <summary>
    /// Selects which message BuildStatusText produces. Completed and Error also change how the tray
    /// click behaves.
    /// </summary>
    private enum ToastUiPhase
    {
        Preparing,
        Pages,
        Uploading,
        Completed,
        Error
    }
}
