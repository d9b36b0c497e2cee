/*
 * Gives XAML attached properties that start animations on the element they are set on, so views
 * need no code-behind. Replay, ReplayQuick, Breathe and Curtain act inside their change callback.
 * Pop, Stagger, Rise, KenBurns and Ping subscribe to Loaded and do their work once the element is
 * loaded. Stagger and Rise share ItemIndex to turn an item's position in its list into a delay.
 * Where Motion.Reduced is checked, an effect is shortened, cut down to a plain fade, or skipped.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selsatro.Launcher.ViewModels;

namespace Selsatro.Launcher.Ui;

/// <summary>
/// Attached properties for common motions (no code needed in handlers)
/// </summary>
public static class Anim
{
    /// <summary>
    /// Replay trigger
    /// </summary>
    public static readonly DependencyProperty ReplayProperty =
        DependencyProperty.RegisterAttached("Replay", typeof(object), typeof(Anim),
            new PropertyMetadata(null, (d, _) =>
            {
                // Runs on every change of the bound value, null included, so binding it to
                // something that changes replays the entry motion with no delay. Setting an equal
                // value again does not fire, because WPF only calls this callback when the value
                // differs.
                if (d is FrameworkElement el) Motion.Enter(el, 0);
            }));

    /// <summary>
    /// Restart Replay
    /// </summary>
    public static object GetReplay(DependencyObject d) => d.GetValue(ReplayProperty);

    /// <summary>
    /// Restart Replay
    /// </summary>
    public static void SetReplay(DependencyObject d, object value) => d.SetValue(ReplayProperty, value);

    /// <summary>
    /// Instant Replay for flip card
    /// </summary>
    public static readonly DependencyProperty ReplayQuickProperty =
        DependencyProperty.RegisterAttached("ReplayQuick", typeof(object), typeof(Anim),
            new PropertyMetadata(null, (d, e) =>
            {
                // Unlike Replay, a change back to null is ignored, so clearing the bound value
                // plays nothing.
                if (d is FrameworkElement el && e.NewValue != null) Motion.EnterQuick(el);
            }));

    /// <summary>
    /// Fast Replay
    /// </summary>
    public static object GetReplayQuick(DependencyObject d) => d.GetValue(ReplayQuickProperty);

    /// <summary>
    /// Fast Replay
    /// </summary>
    public static void SetReplayQuick(DependencyObject d, object value) => d.SetValue(ReplayQuickProperty, value);

    /// <summary>
    /// Pop on first layout
    /// </summary>
    public static readonly DependencyProperty PopProperty =
        DependencyProperty.RegisterAttached("Pop", typeof(bool), typeof(Anim),
            new PropertyMetadata(false, (d, e) =>
            {
                // Only a change to true subscribes. The pop runs from Loaded rather than here,
                // because when XAML applies the property the element is usually not loaded yet.
                if (d is FrameworkElement el && e.NewValue is true)
                    el.Loaded += OnPopLoaded;
            }));

    private static void OnPopLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        // Unhooked before it plays, so the pop runs on the first load only, as Stagger's cascade.
        el.Loaded -= OnPopLoaded;
        Motion.Pop(el);
    }

    /// <summary>
    /// Pop on first layout
    /// </summary>
    public static bool GetPop(DependencyObject d) => (bool)d.GetValue(PopProperty);

    /// <summary>
    /// Pop on first layout
    /// </summary>
    public static void SetPop(DependencyObject d, bool value) => d.SetValue(PopProperty, value);

    /// <summary>
    /// Cascade items on first layout
    /// </summary>
    public static readonly DependencyProperty StaggerProperty =
        DependencyProperty.RegisterAttached("Stagger", typeof(bool), typeof(Anim),
            new PropertyMetadata(false, (d, e) =>
            {
                // Subscribes a named method rather than a lambda so that OnStaggerLoaded can
                // remove itself after its first run.
                if (d is FrameworkElement el && e.NewValue is true)
                    el.Loaded += OnStaggerLoaded;
            }));

    private static void OnStaggerLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        // Unhooking first makes the cascade play only on the first load; a container that is
        // loaded again later appears without it.
        el.Loaded -= OnStaggerLoaded;
        // Each item waits 30 ms per position: index 0 starts at once, index 3 after 90 ms and
        // index 9 after 270 ms. Index 10 and beyond, and elements outside any list (-1), get no
        // motion.
        var i = ItemIndex(el);
        // first screenful only; below the fold there's nothing to reward
        if (i >= 0 && i < 10) Motion.Enter(el, i * 30);
    }

    /// <summary>
    /// Index of the item this container represents, or -1
    /// </summary>
    private static int ItemIndex(FrameworkElement el)
    {
        // Starts at the element itself and climbs through its visual parents until one of them is
        // an item container of some ItemsControl. This lets the property sit on an element nested
        // inside an item template.
        for (DependencyObject? p = el; p != null; p = VisualTreeHelper.GetParent(p))
        {
            var owner = ItemsControl.ItemsControlFromItemContainer(p);
            // The index comes from the nearest owning list; IndexFromContainer gives -1 if its
            // generator does not know that container.
            if (owner != null) return owner.ItemContainerGenerator.IndexFromContainer(p);
        }
        return -1;
    }

    /// <summary>
    /// Stagger
    /// </summary>
    public static bool GetStagger(DependencyObject d) => (bool)d.GetValue(StaggerProperty);

    /// <summary>
    /// Stagger
    /// </summary>
    public static void SetStagger(DependencyObject d, bool value) => d.SetValue(StaggerProperty, value);

    /// <summary>
    /// Slow breathing (for "selected mirror")
    /// </summary>
    public static readonly DependencyProperty BreatheProperty =
        DependencyProperty.RegisterAttached("Breathe", typeof(bool), typeof(Anim),
            new PropertyMetadata(false, (d, e) =>
            {
                // Opacity goes from 1 to 0.55 over one second and back, so one breath takes two
                // seconds and repeats forever. With Motion.Reduced set, nothing starts. A change
                // back to false removes the breath, and the element keeps its own opacity again.
                if (d is not UIElement el) return;
                if (e.NewValue is not true) { el.BeginAnimation(UIElement.OpacityProperty, null); return; }
                if (!Motion.Reduced)
                    el.BeginAnimation(UIElement.OpacityProperty,
                        new DoubleAnimation(1, 0.55, TimeSpan.FromSeconds(1))
                        {
                            AutoReverse = true,
                            RepeatBehavior = RepeatBehavior.Forever,
                            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                        });
            }));

    /// <summary>
    /// slow breathing
    /// </summary>
    public static bool GetBreathe(DependencyObject d) => (bool)d.GetValue(BreatheProperty);

    /// <summary>
    /// slow breathing
    /// </summary>
    public static void SetBreathe(DependencyObject d, bool value) => d.SetValue(BreatheProperty, value);

    /// <summary>
    /// Cascade Rise start (ms; -1: off)
    /// </summary>
    public static readonly DependencyProperty RiseProperty =
        DependencyProperty.RegisterAttached("Rise", typeof(double), typeof(Anim),
            new PropertyMetadata(-1.0, (d, e) =>
            {
                // Any value of 0 or more turns the effect on, while the default -1 leaves it off.
                // OnRiseLoaded reads the value again and uses it as the base delay.
                if (d is FrameworkElement el && (double)e.NewValue >= 0)
                    el.Loaded += OnRiseLoaded;
            }));

    /// <summary>
    /// Cascade Rise start (ms; -1: off)
    /// </summary>
    public static double GetRise(DependencyObject d) => (double)d.GetValue(RiseProperty);

    /// <summary>
    /// Cascade Rise start (ms; -1: off)
    /// </summary>
    public static void SetRise(DependencyObject d, double value) => d.SetValue(RiseProperty, value);

    private static void OnRiseLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        el.Loaded -= OnRiseLoaded;
        // Start time is the base delay plus 90 ms per list position, with the position clamped to
        // 0..8. Rise 200 on item 5 starts at 650 ms, item 12 is capped at 200 + 720 = 920 ms, and
        // an element outside a list (-1 becomes 0) starts at 200 ms.
        var begin = TimeSpan.FromMilliseconds(GetRise(el) + (Math.Clamp(ItemIndex(el), 0, 8) * 90));
        var ease = new QuinticEase { EasingMode = EasingMode.EaseOut };
        // The fade lasts 650 ms, or 140 ms with Motion.Reduced set. It shares the ease and begin
        // time with the slide below, so both move together. Until the begin time the animation
        // holds nothing, so the element is hidden first rather than shown whole and then cut.
        el.Opacity = 0;
        el.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(Motion.Reduced ? 140 : 650))
            { EasingFunction = ease, BeginTime = begin });
        // With Motion.Reduced set only the fade runs. Otherwise the element also slides up 26 px
        // into place over 750 ms, replacing any RenderTransform it already had.
        if (Motion.Reduced) return;
        var t = new TranslateTransform();
        el.RenderTransform = t;
        t.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
            new DoubleAnimation(26, 0, TimeSpan.FromMilliseconds(750))
            { EasingFunction = ease, BeginTime = begin });
    }

    /// Ken Burns on art
    public static readonly DependencyProperty KenBurnsProperty =
        DependencyProperty.RegisterAttached("KenBurns", typeof(bool), typeof(Anim),
            new PropertyMetadata(false, (d, e) =>
            {
                if (d is FrameworkElement el && e.NewValue is true)
                    el.Loaded += OnKenBurnsLoaded;
            }));

    /// <summary>
    /// Ken Burns on art
    /// </summary>
    public static bool GetKenBurns(DependencyObject d) => (bool)d.GetValue(KenBurnsProperty);

    /// <summary>
    /// Ken Burns on art
    /// </summary>
    public static void SetKenBurns(DependencyObject d, bool value) => d.SetValue(KenBurnsProperty, value);

    private static void OnKenBurnsLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        el.Loaded -= OnKenBurnsLoaded;
        if (Motion.Reduced) return;
        // Scale comes before translation in the group, and both act around the element's centre
        // set by RenderTransformOrigin.
        var zoom = new ScaleTransform(1.03, 1.03);
        var pan = new TranslateTransform();
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        el.RenderTransform = new TransformGroup { Children = { zoom, pan } };
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        // Builds a clock instead of calling BeginAnimation, because the clock's Controller is what
        // lets Sync pause and resume the loop. The frame rate is capped at 24 per second.
        AnimationClock Loop(double from, double to, double seconds)
        {
            var c = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds))
            {
                AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = ease
            };
            Timeline.SetDesiredFrameRate(c, 24);
            return c.CreateClock();
        }
        // Zoom goes from 1.03 to 1.12 in 34 s and back, and the pan goes from 0 to -28 px in 46 s
        // and back. One zoom clock drives both ScaleX and ScaleY, so the scaling stays uniform.
        var sZoom = Loop(1.03, 1.12, 34);
        var sPan = Loop(0, -28, 46);
        zoom.ApplyAnimationClock(ScaleTransform.ScaleXProperty, sZoom);
        zoom.ApplyAnimationClock(ScaleTransform.ScaleYProperty, sZoom);
        pan.ApplyAnimationClock(TranslateTransform.XProperty, sPan);

        var w = Window.GetWindow(el);
        // Without a window there is nothing to follow, so the loops keep running and are never
        // paused.
        if (w == null) return;
        void Sync()
        {
            // The loops run only while the window is active and not minimized; any other state
            // pauses both clocks.
            if (w.IsActive && w.WindowState != WindowState.Minimized) { sZoom.Controller?.Resume(); sPan.Controller?.Resume(); }
            else { sZoom.Controller?.Pause(); sPan.Controller?.Pause(); }
        }
        EventHandler sync = (_, _) => Sync();
        void Follow()
        {
            w.Activated += sync;
            w.Deactivated += sync;
            w.StateChanged += sync;
            Sync();
        }
        // Taken out of the window, the element pauses its loops and lets go of the window's
        // events, so the window no longer holds its clocks; loaded again, it follows once more.
        el.Unloaded += (_, _) =>
        {
            w.Activated -= sync;
            w.Deactivated -= sync;
            w.StateChanged -= sync;
            sZoom.Controller?.Pause();
            sPan.Controller?.Pause();
        };
        el.Loaded += (_, _) => Follow();
        // Called once now so the clocks match the window's current state; after that the three
        // window events keep them in step.
        Follow();
    }

    /// Dot output endless
    public static readonly DependencyProperty PingProperty =
        DependencyProperty.RegisterAttached("Ping", typeof(bool), typeof(Anim),
            new PropertyMetadata(false, (d, e) =>
            {
                if (d is not FrameworkElement el || e.NewValue is not true) return;
                el.Opacity = 0; // Start invisible; the first ping doesn't appear suddenly
                el.Loaded += OnPingLoaded;
            }));

    /// <summary>
    /// Dot output endless
    /// </summary>
    public static bool GetPing(DependencyObject d) => (bool)d.GetValue(PingProperty);

    /// <summary>
    /// Dot output endless
    /// </summary>
    public static void SetPing(DependencyObject d, bool value) => d.SetValue(PingProperty, value);

    private static void OnPingLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement el) return;
        el.Loaded -= OnPingLoaded;
        // With no ring to run, the element gets back the opacity it was hidden from.
        if (Motion.Reduced) { el.ClearValue(UIElement.OpacityProperty); return; }
        var sc = new ScaleTransform(1, 1);
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        el.RenderTransform = sc;
        var length = TimeSpan.FromSeconds(3.2); // Heartbeat: calm
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Each ring runs 3.2 s and repeats back to back forever. The 1.4 s BeginTime delays only
        // the first cycle, because it is applied once before repetition starts.
        DoubleAnimation Ring(double from, double to) => new(from, to, length)
        {
            RepeatBehavior = RepeatBehavior.Forever, EasingFunction = ease,
            BeginTime = TimeSpan.FromSeconds(1.4)
        };
        // The dot widens to 1.12 but grows taller to 1.3 while its opacity drops from 0.8 to 0, so
        // each ring expands and fades out within one cycle.
        var sx = Ring(1, 1.12);
        var sy = Ring(1, 1.3);
        var fade = Ring(0.8, 0);
        foreach (var a in new[] { sx, sy, fade })
            Timeline.SetDesiredFrameRate(a, 24);
        sc.BeginAnimation(ScaleTransform.ScaleXProperty, sx);
        sc.BeginAnimation(ScaleTransform.ScaleYProperty, sy);
        el.BeginAnimation(UIElement.OpacityProperty, fade);
    }

    /// Track header: animate its height from 150 down to collapsed
    public static readonly DependencyProperty CurtainProperty =
        DependencyProperty.RegisterAttached("Curtain", typeof(object), typeof(Anim),
            new PropertyMetadata(null, (d, _) =>
            {
                if (d is not FrameworkElement el) return;
                // With Motion.Reduced set, the height jumps straight to 0.
                if (Motion.Reduced) { el.Height = 0; return; }
                // Runs on any change of the value, null included. Height is always animated from
                // 150, whatever the element measured before, down to 0 over 1250 ms after a 120 ms
                // wait, and it keeps holding 0 afterwards.
                var a = new DoubleAnimation(150, 0, TimeSpan.FromMilliseconds(1250))
                {
                    EasingFunction = new QuinticEase { EasingMode = EasingMode.EaseInOut },
                    BeginTime = TimeSpan.FromMilliseconds(120)
                };
                el.BeginAnimation(FrameworkElement.HeightProperty, a);
            }));

    /// <summary>
    /// Header curtain
    /// </summary>
    public static object GetCurtain(DependencyObject d) => d.GetValue(CurtainProperty);

    /// <summary>
    /// Header curtain
    /// </summary>
    public static void SetCurtain(DependencyObject d, object value) => d.SetValue(CurtainProperty, value);
}
