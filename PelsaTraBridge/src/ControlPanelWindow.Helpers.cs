/*
 * Handles the end of the setup guide for the control panel window, opens external targets through
 * the shell, and defines small helper types. When the guide completes, the window either closes or
 * removes the guide, drops its event handlers and rebuilds the home page. LegacyPageBoard lays
 * cards out in two equal columns inside a ScrollViewer and keeps an estimated height per column,
 * so single cards go to the shorter side. WpfWin32Window wraps this window's native handle so
 * Windows Forms APIs can use it as an owner.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using PelsaTra.VirtualPrinter.Shared;
using System.Windows.Shell;
using System.Net.Http;
using System.Linq;
using System.Windows.Interop;

namespace PelsaTra.VirtualPrinter;

internal sealed partial class ControlPanelWindow : Window
{
    private void OnSetupGuideCompleted(object? sender, EventArgs e)
    {
        // The print session ends before either branch, so it is closed whether the window shuts or
        // stays open.
        EndInitialSetupPrintSession();
        if (_closeAfterSetupGuideCompletion)
        {
            // Returning right after Close skips the guide teardown, because the window itself is
            // going away.
            Close();
            return;
        }
        if (_setupGuide is not null)
        {
            // Both handlers are removed before the guide leaves the tree so a detached guide
            // cannot call back into this window; clearing the field then makes this block run at
            // most once.
            _setupGuide.Completed -= OnSetupGuideCompleted;
            _setupGuide.StepChanged -= OnSetupGuideStepChanged;
            _root.Children.Remove(_setupGuide);
            _setupGuide = null;
        }
        // Refreshes before the forced navigation so the home page is built from current state, and
        // the rebuilt page starts scrolled to the top.
        RefreshEnvironment();
        NavigateTo(SettingsPage.Home, force: true);
    }

    /// <summary>
    /// Each call builds a fresh wrapper that reads the handle at that moment; WindowInteropHelper
    /// gives a zero handle until the window's native source exists.
    /// </summary>
    internal System.Windows.Forms.IWin32Window GetWin32Owner() => new WpfWin32Window(this);

    internal void OpenExternal(string target)
    {
        try
        {
            // With shell execute on, the target can be a link or a document opened by its
            // registered handler, not only an executable.
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Any failure to start is shown as a warning owned by this window instead of being
            // thrown to the caller.
            ModernDialog.Warning(
                this,
                LocalizedText.Get("ControlPanelWindow_3B0FDF5001"),
                LocalizedText.Get("ControlPanelWindow_A25369BCED"));
        }
    }

    private sealed class LegacyPageBoard
    {
        /// <summary>
        /// Every card is measured at this fixed width whatever the real column width is, so the
        /// column heights are estimates used only for balancing.
        /// </summary>
        private const double ReferenceColumnWidth = 445d;

        private readonly Grid _columns = new() { Margin = new Thickness(16d, 16d, 18d, 12d) };
        private readonly StackPanel _left = new();
        private readonly StackPanel _right = new();
        private double _leftHeight;
        private double _rightHeight;

        public ScrollViewer View { get; }

        public LegacyPageBoard(bool compactWindow)
        {
            if (compactWindow)
            {
                // The compact width is twice the reference column width (2 × 445 = 890), and
                // horizontal scrolling is switched on below to go with it.
                _columns.Width = 890d;
            }
            _columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _columns.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(_left, 0);
            Grid.SetColumn(_right, 1);
            _columns.Children.Add(_left);
            _columns.Children.Add(_right);
            View = new ScrollViewer
            {
                Content = _columns,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = compactWindow ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled,
                PanningMode = compactWindow ? PanningMode.Both : PanningMode.VerticalOnly,
                Background = WpfControlPanelTheme.Window
            };
        }

        private static double PrepareAndMeasure(UIElement element)
        {
            // An element that is not a FrameworkElement is left unstyled and counts as height 1.
            if (element is not FrameworkElement card)
            {
                return 1d;
            }
            card.Margin = new Thickness(9d);
            card.HorizontalAlignment = HorizontalAlignment.Stretch;
            // Measuring with unbounded height gives the card's natural height, margin included;
            // the floor of 1 makes sure every card adds to its column's total.
            card.Measure(new Size(ReferenceColumnWidth, double.PositiveInfinity));
            return Math.Max(1d, card.DesiredSize.Height);
        }

        public void AddLeft(UIElement card)
        {
            _leftHeight += PrepareAndMeasure(card);
            _left.Children.Add(card);
        }

        public void AddRight(UIElement card)
        {
            _rightHeight += PrepareAndMeasure(card);
            _right.Children.Add(card);
        }

        public void AddSingle(UIElement card)
        {
            // A tie goes to the left column; with left at 300 and right at 250 the card goes
            // right, and the right total then grows by its height.
            if (_leftHeight <= _rightHeight)
            {
                AddLeft(card);
            }
            else
            {
                AddRight(card);
            }
        }

        /// <summary>
        /// Both cards are placed side by side no matter how the columns are balanced.
        /// </summary>
        public void AddTwo(UIElement left, UIElement right)
        {
            AddLeft(left);
            AddRight(right);
        }

        public void AddMasonry(IEnumerable<UIElement> leftCards, IEnumerable<UIElement> rightCards)
        {
            // All left cards are added before any right card, and the two lists are not rebalanced
            // against each other.
            foreach (UIElement element in leftCards)
            {
                AddLeft(element);
            }
            foreach (UIElement element in rightCards)
            {
                AddRight(element);
            }
        }
    }

    private sealed class SavingsPreferences
    {
        public string MarketCode { get; set; }
        public decimal PrintCostPerPage { get; set; }
        public int SavingsCycleAnchorDay { get; set; }
    }

    private sealed class WpfWin32Window : System.Windows.Forms.IWin32Window
    {
        public WpfWin32Window(Window window)
        {
            // The handle is read once, when the wrapper is built.
            Handle = new WindowInteropHelper(window).Handle;
        }

        public IntPtr Handle { get; }
    }
}
