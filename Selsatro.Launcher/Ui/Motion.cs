/*
 * The three entry motions Anim's attached properties play: Enter fades an element in while it
 * rises into place, EnterQuick does the same in a short blink, and Pop grows it in from slightly
 * smaller. With Reduced set (Windows' own "animations off"), each is cut to a short fade.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Selsatro.Launcher.Ui;

public static class Motion
{
    /// <summary>True when Windows is asked to show no animations in windows.</summary>
    public static bool Reduced => !SystemParameters.ClientAreaAnimation;

    /// <summary>Fades in over 420 ms while rising 14 px, after delayMs.</summary>
    public static void Enter(FrameworkElement el, int delayMs) => Play(el, 14, 1, 420, delayMs);

    /// <summary>A quick 160 ms fade and 6 px rise, for content that is swapped often.</summary>
    public static void EnterQuick(FrameworkElement el) => Play(el, 6, 1, 160, 0);

    /// <summary>Fades in over 260 ms while growing from 92 %.</summary>
    public static void Pop(FrameworkElement el) => Play(el, 0, 0.92, 260, 0);

    private static void Play(FrameworkElement el, double rise, double scale, int ms, int delayMs)
    {
        var ease = new QuinticEase { EasingMode = EasingMode.EaseOut };
        var begin = TimeSpan.FromMilliseconds(delayMs);
        el.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(Reduced ? 120 : ms)) { EasingFunction = ease, BeginTime = begin });
        if (Reduced) return;
        // The element's own RenderTransform is replaced, as Anim's Rise does.
        var move = new TranslateTransform(0, rise);
        var grow = new ScaleTransform(scale, scale);
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        el.RenderTransform = new TransformGroup { Children = { grow, move } };
        var length = TimeSpan.FromMilliseconds(ms);
        move.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(rise, 0, length) { EasingFunction = ease, BeginTime = begin });
        grow.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(scale, 1, length) { EasingFunction = ease, BeginTime = begin });
        grow.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(scale, 1, length) { EasingFunction = ease, BeginTime = begin });
    }
}
