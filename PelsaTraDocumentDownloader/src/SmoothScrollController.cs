using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PelsaTra.VirtualPrinter.DocumentDownloader;

/// <summary>
/// Replaces the wheel's jump with an eased scroll: each notch moves a target offset and the
/// scroll viewer glides toward it on every rendered frame.
/// </summary>
internal sealed class SmoothScrollController : IDisposable
{
    private readonly ScrollViewer _scrollViewer;
    private readonly bool _horizontal;
    private double _target;
    private bool _animating;

    public SmoothScrollController(ScrollViewer scrollViewer, bool horizontal)
    {
        _scrollViewer = scrollViewer;
        _horizontal = horizontal;
        _scrollViewer.PreviewMouseWheel += OnPreviewMouseWheel;
    }

    private double Offset => _horizontal ? _scrollViewer.HorizontalOffset : _scrollViewer.VerticalOffset;

    private double Scrollable => _horizontal ? _scrollViewer.ScrollableWidth : _scrollViewer.ScrollableHeight;

    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Item-based scrolling counts its offset in items, so one notch (120) moves one item there
        // and 120 DIP otherwise. Notches during a glide add to the pending target.
        var step = _scrollViewer.CanContentScroll ? e.Delta / 120d : e.Delta;
        _target = Math.Clamp((_animating ? _target : Offset) - step, 0, Scrollable);
        e.Handled = true;
        if (_animating)
            return;

        _animating = true;
        CompositionTarget.Rendering += OnRendering;
    }

    private void OnRendering(object? sender, EventArgs e)
    {
        // Each frame covers a quarter of the remaining distance and snaps once within half a unit.
        var offset = Offset;
        var next = offset + (_target - offset) * 0.25;
        if (Math.Abs(_target - next) < 0.5)
        {
            next = _target;
            StopAnimation();
        }

        if (_horizontal)
            _scrollViewer.ScrollToHorizontalOffset(next);
        else
            _scrollViewer.ScrollToVerticalOffset(next);
    }

    private void StopAnimation()
    {
        if (!_animating)
            return;

        _animating = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    public void Dispose()
    {
        StopAnimation();
        _scrollViewer.PreviewMouseWheel -= OnPreviewMouseWheel;
    }
}
