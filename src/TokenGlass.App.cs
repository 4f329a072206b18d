/*
 * Adds eased mouse-wheel scrolling to WPF ScrollViewers, and defines a small element that holds a
 * title and a description. Attach creates one Motion per viewer and hooks its PreviewMouseWheel
 * event. Each wheel notch moves a stored target offset and starts a 16 ms render-priority timer.
 * Every tick then closes an exponential fraction of the remaining gap until the offset is within
 * 0.7 units of the target.
 */
using System;

internal static class FluxSmoothScroll {
    /// <summary>
    /// Weak keys let a viewer be collected along with its Motion, and the lookup keeps Attach from
    /// hooking the same viewer twice.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Controls.ScrollViewer, Motion> motions
        = new System.Runtime.CompilerServices.ConditionalWeakTable<System.Windows.Controls.ScrollViewer, Motion>();

    private sealed class Motion {
        private readonly System.Windows.Controls.ScrollViewer viewer;
        private readonly System.Windows.Threading.DispatcherTimer timer;
        private double target;
        private DateTime lastTick;

        internal Motion(System.Windows.Controls.ScrollViewer scrollViewer) {
            viewer = scrollViewer;
            timer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Render, viewer.Dispatcher);
            timer.Interval = TimeSpan.FromMilliseconds(16);
            timer.Tick += new EventHandler(Tick);
        }

        internal void OnWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) {
            double maximum = viewer.ScrollableHeight;
            if (maximum <= 0 || e.Delta == 0) return;
            // During a glide, new notches build on the pending target rather than the current
            // offset, so fast wheel turns add up instead of restarting.
            var baseTarget = timer.IsEnabled ? target : viewer.VerticalOffset;
            // A notch with Delta 120 subtracts 98.4, moving the view up, and the result is clamped
            // to the range 0 to ScrollableHeight.
            var next = Math.Max(0, Math.Min(maximum, baseTarget - e.Delta * 0.82));
            // At an edge the clamped move is negligible, so the event is left unhandled and can
            // still reach outer handlers.
            if (Math.Abs(next - baseTarget) < 0.5) return;
            target = next;
            lastTick = DateTime.UtcNow;
            if (!timer.IsEnabled) timer.Start();
            e.Handled = true;
        }

        private void Tick(object sender, EventArgs e) {
            // Content that shrank during a glide lowers the reachable target with it.
            target = Math.Min(target, viewer.ScrollableHeight);
            var remaining = target - viewer.VerticalOffset;
            if (Math.Abs(remaining) < 0.7) {
                viewer.ScrollToVerticalOffset(target);
                timer.Stop();
                return;
            }
            // Clamping elapsed to between 1 and 50 ms stops a stalled tick from causing a large
            // jump.
            var elapsed = Math.Max(0.001, Math.Min(0.05,
                (DateTime.UtcNow - lastTick).TotalSeconds));
            lastTick = DateTime.UtcNow;
            // At 16 ms the factor is 1 - e^-0.32 ≈ 0.274, so each tick covers about 27% of the
            // remaining gap.
            var factor = 1.0 - Math.Exp(-20.0 * elapsed);
            viewer.ScrollToVerticalOffset(viewer.VerticalOffset + remaining * factor);
        }
    }

    internal static void Attach(System.Windows.Controls.ScrollViewer viewer) {
        if (viewer == null) return;
        Motion existing;
        if (motions.TryGetValue(viewer, out existing)) return;
        var motion = new Motion(viewer);
        motions.Add(viewer, motion);
        viewer.PreviewMouseWheel += new System.Windows.Input.MouseWheelEventHandler(motion.OnWheel);
    }
}
/// <summary>
/// Stores the two constructor strings in public fields.
/// </summary>
internal class AppSettingsHeading : System.Windows.UIElement {
    public string title;
    public string description;

    public AppSettingsHeading(string t, string d) {
        title = t;
        description = d;
    }
}
