/*
 * Controls hover tooltip timing for mouse pointers: a tooltip opens only after the pointer has
 * rested on one spot over a control with a tip for the control's show delay, and for at least 400
 * ms. Class handlers on each TopLevel track pointer moves, and any press, wheel, key, pointer
 * exit, window close or deactivation resets the wait and closes the tip. A ToolTipOpening handler
 * cancels each opening except the one ShowToolTip triggers itself. The service tracks one host and
 * root at a time, and Dispose removes its handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace Cortex.Controls;

public sealed class StationaryToolTipService : IDisposable
{
    private const int MinimumIdleDelayMilliseconds = 400;

    private readonly IDisposable[] _subscriptions;
    private readonly DispatcherTimer _timer;
    private TopLevel? _root;
    private Point _position;
    private Control? _host;
    private Control? _openingControl;

    public StationaryToolTipService()
    {
        _timer = new DispatcherTimer(DispatcherPriority.Background);
        _timer.Tick += ShowToolTip;
        _subscriptions =
        [
            InputElement.PointerMovedEvent.AddClassHandler<TopLevel>(OnPointerMoved, handledEventsToo: true),
            InputElement.PointerEnteredEvent.AddClassHandler<TopLevel>(OnPointerMoved, handledEventsToo: true),
            InputElement.PointerExitedEvent.AddClassHandler<TopLevel>((_, _) => Reset(), handledEventsToo: true),
            InputElement.PointerPressedEvent.AddClassHandler<TopLevel>(
                (_, _) => Reset(), RoutingStrategies.Tunnel, true),
            InputElement.PointerWheelChangedEvent.AddClassHandler<TopLevel>(
                (_, _) => Reset(), RoutingStrategies.Tunnel, true),
            InputElement.KeyDownEvent.AddClassHandler<TopLevel>(
                (_, _) => Reset(), RoutingStrategies.Tunnel, true),
            ToolTip.ToolTipOpeningEvent.AddClassHandler<Control>((control, args) =>
            {
                // _openingControl is set only while ShowToolTip opens a tip, so openings started
                // from anywhere else are cancelled.
                if (control != _openingControl)
                    args.Cancel = true;
            }, handledEventsToo: true)
        ];
    }

    public void Dispose()
    {
        Reset();
        _timer.Tick -= ShowToolTip;
        foreach (var subscription in _subscriptions)
            subscription.Dispose();
    }

    private void OnPointerMoved(TopLevel root, PointerEventArgs args)
    {
        // Only mouse pointers count, and events from visuals that belong to a different TopLevel
        // are ignored by this root's handler.
        if (args.Pointer.Type != PointerType.Mouse ||
            args.Source is not Visual sourceVisual ||
            TopLevel.GetTopLevel(sourceVisual) != root)
            return;

        var pointer = args.GetCurrentPoint(root);
        // Moving with any button held, as in a drag, cancels the wait instead of starting one.
        if (pointer.Properties.IsLeftButtonPressed ||
            pointer.Properties.IsRightButtonPressed ||
            pointer.Properties.IsMiddleButtonPressed ||
            pointer.Properties.IsXButton1Pressed ||
            pointer.Properties.IsXButton2Pressed)
        {
            Reset();
            return;
        }

        var hitElement = root.InputHitTest(pointer.Position) as Visual;
        var host = FindToolTipHost(hitElement);
        // An event that leaves root, position and host unchanged keeps the running timer. Any
        // other change restarts the wait, so the tip appears only once the pointer stops.
        if (ReferenceEquals(root, _root) && pointer.Position == _position && ReferenceEquals(host, _host))
            return;

        Reset();
        _root = root;
        _position = pointer.Position;
        _host = host;
        // These handlers are added again on every restart, and the Reset just above removes the
        // previous ones, so they do not pile up.
        root.Closed += OnRootClosed;
        if (root is Window window)
            window.Deactivated += OnRootClosed;

        if (host is not null)
        {
            host.DetachedFromVisualTree += OnHostDetached;
            // A show delay of 0 still waits 400 ms, while a delay of 1000 waits 1000 ms.
            _timer.Interval = TimeSpan.FromMilliseconds(
                Math.Max(MinimumIdleDelayMilliseconds, ToolTip.GetShowDelay(host)));
            _timer.Start();
        }
    }

    /// <summary>
    /// Walks up from the hit element to the nearest control that has a tip and is enabled or shows
    /// its tip when disabled. Reaching a ToolTip, or a control with the tooltip service turned off,
    /// ends the walk with no host.
    /// </summary>
    private static Control? FindToolTipHost(Visual? visual)
    {
        while (visual is not null)
        {
            if (visual is ToolTip)
                return null;
            if (visual is Control control)
            {
                if (!ToolTip.GetServiceEnabled(control))
                    return null;
                if (ToolTip.GetTip(control) is not null &&
                    (control.IsEffectivelyEnabled || ToolTip.GetShowOnDisabled(control)))
                    return control;
            }
            visual = visual.GetVisualParent();
        }
        return null;
    }

    private void ShowToolTip(object? sender, EventArgs args)
    {
        _timer.Stop();
        // Hit-tests the stored point again, since layout may have moved another control under a
        // still pointer, and any mismatch drops the wait.
        if (_host is null || _root is null || !_host.IsAttachedToVisualTree() ||
            !ReferenceEquals(_host, FindToolTipHost(_root.InputHitTest(_position) as Visual)))
        {
            Reset();
            return;
        }
        // Marks this host so the ToolTipOpening handler lets this one opening through, and finally
        // clears the mark even if opening throws.
        _openingControl = _host;
        try
        {
            ToolTip.SetIsOpen(_host, true);
        }
        finally
        {
            _openingControl = null;
        }
    }

    private void OnRootClosed(object? sender, EventArgs args) => Reset();

    private void OnHostDetached(object? sender, VisualTreeAttachmentEventArgs args) => Reset();

    /// <summary>
    /// Copies and clears the fields first, then closes the host's tip and unhooks the host and root
    /// events.
    /// </summary>
    private void Reset()
    {
        _timer.Stop();
        var host = _host;
        var root = _root;
        _host = null;
        _root = null;
        if (host is not null)
        {
            host.DetachedFromVisualTree -= OnHostDetached;
            ToolTip.SetIsOpen(host, false);
        }
        if (root is not null)
        {
            root.Closed -= OnRootClosed;
            if (root is Window window)
                window.Deactivated -= OnRootClosed;
        }
    }
}
