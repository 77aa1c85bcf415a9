/*
 * Attached properties that turn a ScrollViewer's mouse wheel into an eased vertical scroll.
 * Enabling subscribes the viewer's input events. Each wheel notch moves a target offset kept in a
 * per-viewer AnimationState, which is created on first use and stored in a private attached
 * property. That state moves the viewer on every CompositionTarget.Rendering frame until it
 * reaches the target. Key presses, left clicks, touch, drag-over, unloading or disabling stop it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ProductivityTimesheetApp.Infrastructure;

public static class SmoothScrollBehavior
{
    /// <summary>
    /// Distance for one standard wheel notch, which is a Delta of 120.
    /// </summary>
    public const double DefaultPixelsPerWheelNotch = 48d;
    private static readonly TimeSpan AnimationDuration = TimeSpan.FromMilliseconds(180);

    public static readonly DependencyProperty IsEnabledProperty = DependencyProperty.RegisterAttached(
        "IsEnabled",
        typeof(bool),
        typeof(SmoothScrollBehavior),
        new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Read on every wheel event, and values below 1 are treated as 1.
    /// </summary>
    public static readonly DependencyProperty PixelsPerWheelNotchProperty = DependencyProperty.RegisterAttached(
        "PixelsPerWheelNotch",
        typeof(double),
        typeof(SmoothScrollBehavior),
        new PropertyMetadata(DefaultPixelsPerWheelNotch));

    private static readonly DependencyProperty AnimationStateProperty = DependencyProperty.RegisterAttached(
        "AnimationState",
        typeof(AnimationState),
        typeof(SmoothScrollBehavior));

    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);
    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);
    public static void SetPixelsPerWheelNotch(DependencyObject element, double value) => element.SetValue(PixelsPerWheelNotchProperty, value);
    public static double GetPixelsPerWheelNotch(DependencyObject element) => (double)element.GetValue(PixelsPerWheelNotchProperty);

    /// <summary>
    /// Only ScrollViewer targets are handled. A change to true subscribes the handlers, and a
    /// change to false detaches them and drops the animation state.
    /// </summary>
    private static void OnIsEnabledChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
    {
        if (dependencyObject is not ScrollViewer viewer)
            return;
        if ((bool)eventArgs.NewValue)
        {
            viewer.PreviewMouseWheel += OnPreviewMouseWheel;
            viewer.PreviewKeyDown += OnInputThatShouldCancelAnimation;
            viewer.PreviewMouseLeftButtonDown += OnInputThatShouldCancelAnimation;
            viewer.PreviewTouchDown += OnInputThatShouldCancelAnimation;
            viewer.DragOver += OnDragOver;
            viewer.Unloaded += OnUnloaded;
            return;
        }
        Detach(viewer);
    }

    /// <summary>
    /// If the wheel event came from inside a nested ScrollViewer, this returns unhandled so the
    /// inner viewer scrolls instead. The offset is taken from the pending target while an animation
    /// runs, so quick notches add up. For example, at offset 100 with 48 px per notch, a Delta of
    /// 120 aims at 52, and a second notch during the animation aims at 4.
    /// </summary>
    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs eventArgs)
    {
        if (sender is not ScrollViewer viewer || eventArgs.Delta == 0)
            return;
        var nearestViewer = FindNearestScrollViewer(eventArgs.OriginalSource as DependencyObject);
        if (nearestViewer is not null && !ReferenceEquals(nearestViewer, viewer))
            return;

        var state = GetOrCreateState(viewer);
        var pixelsPerNotch = Math.Max(1d, GetPixelsPerWheelNotch(viewer));
        var wheelOffset = -(eventArgs.Delta / 120d) * pixelsPerNotch;
        var currentTarget = state.IsAnimating ? state.TargetOffset : viewer.VerticalOffset;

        // At the top or bottom with no travel pending, the event is left unhandled so it keeps
        // routing to outer elements.
        if (wheelOffset < 0 && viewer.VerticalOffset <= 0.5 && currentTarget <= 0.5)
            return;
        if (wheelOffset > 0 && viewer.VerticalOffset >= viewer.ScrollableHeight - 0.5 && currentTarget >= viewer.ScrollableHeight - 0.5)
            return;

        var target = Math.Clamp(currentTarget + wheelOffset, 0d, viewer.ScrollableHeight);
        // Nothing to move and no animation running: the event is left unhandled.
        if (Math.Abs(target - viewer.VerticalOffset) < 0.01 && !state.IsAnimating)
            return;

        // Each notch restarts the timing from the current real offset toward the new target.
        state.Start(viewer.VerticalOffset, target, AnimationDuration);
        eventArgs.Handled = true;
    }

    private static AnimationState GetOrCreateState(ScrollViewer viewer)
    {
        if (viewer.GetValue(AnimationStateProperty) is AnimationState state)
            return state;

        var newState = new AnimationState(viewer);
        viewer.SetValue(AnimationStateProperty, newState);
        return newState;
    }

    /// <summary>
    /// Stopping leaves the viewer where the last frame put it.
    /// </summary>
    private static void OnInputThatShouldCancelAnimation(object sender, RoutedEventArgs eventArgs)
    {
        if (sender is ScrollViewer viewer && viewer.GetValue(AnimationStateProperty) is AnimationState state)
            state.Stop();
    }

    private static void OnDragOver(object sender, DragEventArgs eventArgs)
    {
        if (sender is ScrollViewer viewer && viewer.GetValue(AnimationStateProperty) is AnimationState state)
            state.Stop();
    }

    /// <summary>
    /// Stopping here removes the static Rendering subscription, which would otherwise keep running
    /// for a viewer that is no longer shown.
    /// </summary>
    private static void OnUnloaded(object sender, RoutedEventArgs eventArgs)
    {
        if (sender is ScrollViewer viewer && viewer.GetValue(AnimationStateProperty) is AnimationState state)
            state.Stop();
    }

    /// <summary>
    /// Unsubscribes every handler that OnIsEnabledChanged added and clears the state, stopping any
    /// running animation first.
    /// </summary>
    private static void Detach(ScrollViewer viewer)
    {
        if (viewer.GetValue(AnimationStateProperty) is AnimationState state)
            state.Stop();

        viewer.PreviewMouseWheel -= OnPreviewMouseWheel;
        viewer.PreviewKeyDown -= OnInputThatShouldCancelAnimation;
        viewer.PreviewMouseLeftButtonDown -= OnInputThatShouldCancelAnimation;
        viewer.PreviewTouchDown -= OnInputThatShouldCancelAnimation;
        viewer.DragOver -= OnDragOver;
        viewer.Unloaded -= OnUnloaded;
        viewer.ClearValue(AnimationStateProperty);
    }

    /// <summary>
    /// Returns the element itself if it is a ScrollViewer. Visual and Visual3D nodes climb the
    /// visual tree and other elements climb the logical tree. The result is null when the top is
    /// reached.
    /// </summary>
    private static ScrollViewer? FindNearestScrollViewer(DependencyObject? element)
    {
        while (element is not null)
        {
            if (element is ScrollViewer viewer)
                return viewer;
            element = element is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }
        return null;
    }

    private sealed class AnimationState
    {
        private readonly ScrollViewer _viewer;
        private DateTime _startedUtc;
        private TimeSpan _duration;
        private double _startOffset;

        public AnimationState(ScrollViewer viewer)
        {
            _viewer = viewer;
        }

        public bool IsAnimating { get; private set; }
        public double TargetOffset { get; private set; }

        /// <summary>
        /// Calling this while already animating only replaces the fields, so each state has at most
        /// one Rendering handler attached.
        /// </summary>
        public void Start(double startOffset, double targetOffset, TimeSpan duration)
        {
            _startOffset = startOffset;
            TargetOffset = targetOffset;
            _duration = duration;
            _startedUtc = DateTime.UtcNow;
            if (IsAnimating)
                return;
            IsAnimating = true;
            CompositionTarget.Rendering += OnRendering;
        }

        public void Stop()
        {
            if (!IsAnimating)
                return;
            IsAnimating = false;
            CompositionTarget.Rendering -= OnRendering;
        }

        private void OnRendering(object? sender, EventArgs eventArgs)
        {
            // Stops once the viewer is no longer loaded instead of scrolling a detached control.
            if (!_viewer.IsLoaded)
            {
                Stop();
                return;
            }
            var progress = Math.Clamp((DateTime.UtcNow - _startedUtc).TotalMilliseconds / _duration.TotalMilliseconds, 0d, 1d);
            // Cubic ease-out. At half the duration, progress 0.5 gives 1 − 0.5³ = 0.875, so 87.5%
            // of the distance is covered after 90 ms.
            var eased = 1d - Math.Pow(1d - progress, 3d);
            _viewer.ScrollToVerticalOffset(_startOffset + ((TargetOffset - _startOffset) * eased));
            if (progress >= 1d)
            {
                // The final frame snaps exactly to the target.
                _viewer.ScrollToVerticalOffset(TargetOffset);
                Stop();
            }
        }
    }
}
