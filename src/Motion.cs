/*
 * Runs page-entrance animations on Avalonia controls. Open and Enter share one cancellation
 * source, so starting a new entrance cancels the one still running. The first Open of a page name
 * hides the host until its next layout pass, then fades and lifts its visible cards in a stagger.
 * Later opens of that name only run the short Rise on the host.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;

namespace BriroVex;

internal static class Motion
{
    private static CancellationTokenSource? running;
    private static readonly HashSet<string> Opened = [];

    /// <summary>
    /// Each frame pairs a cue between 0 and 1 with property values, and the default easing is cubic
    /// ease-out.
    /// </summary>
    private static Animation Build(int milliseconds, params (double At, (AvaloniaProperty Property, double Value)[] Pairs)[] frames)
    {
        Animation animation = new() { Duration = TimeSpan.FromMilliseconds(milliseconds), Easing = new CubicEaseOut() };
        foreach ((double at, (AvaloniaProperty property, double value)[] pairs) in frames)
        {
            KeyFrame frame = new() { Cue = new Cue(at) };
            foreach ((AvaloniaProperty property, double value) in pairs)
            {
                frame.Setters.Add(new Setter(property, value));
            }
            animation.Children.Add(frame);
        }
        return animation;
    }

    private static readonly Animation Rise = Build(190,
        (0, [(Visual.OpacityProperty, 0.0), (TranslateTransform.YProperty, 10.0)]),
        (1, [(Visual.OpacityProperty, 1.0), (TranslateTransform.YProperty, 0.0)]));

    private static Animation Arrive(int delay)
    {
        Animation animation = Build(420,
            (0, [(Visual.OpacityProperty, 0.0), (TranslateTransform.YProperty, 28.0), (ScaleTransform.ScaleXProperty, 0.96), (ScaleTransform.ScaleYProperty, 0.96)]),
            (1, [(Visual.OpacityProperty, 1.0), (TranslateTransform.YProperty, 0.0), (ScaleTransform.ScaleXProperty, 1.0), (ScaleTransform.ScaleYProperty, 1.0)]));
        animation.Easing = new QuinticEaseOut();
        animation.Delay = TimeSpan.FromMilliseconds(delay);
        // Backward fill holds the first frame during the delay, so a waiting card stays hidden
        // instead of flashing.
        animation.FillMode = FillMode.Backward;
        return animation;
    }

    internal static void Enter(Control control)
    {
        running?.Cancel();
        running = new CancellationTokenSource();
        _ = Rise.RunAsync(control, running.Token);
    }

    internal static void Open(Control host, string page)
    {
        // Pages already opened once skip the staggered entrance.
        if (!Opened.Add(page))
        {
            Enter(host);
            return;
        }
        running?.Cancel();
        running = new CancellationTokenSource();
        CancellationToken token = running.Token;
        host.Opacity = 0;
        // Runs once after the next layout, when descendants have sizes and visibility. Opacity is
        // restored even if a newer call has cancelled this one.
        void Fitted(object? sender, EventArgs e)
        {
            host.LayoutUpdated -= Fitted;
            host.Opacity = 1;
            if (token.IsCancellationRequested)
            {
                return;
            }
            int stagger = 0;
            foreach (Control card in host.GetVisualDescendants().OfType<Control>().Where(c => c.IsEffectivelyVisible
                && (c is Expander || c.Classes.Contains("card") || c.Classes.Contains("enter"))))
            {
                // The delay grows by 65 ms per card and stops growing at the tenth. For example,
                // the fourth card waits 195 ms, and the tenth card and every card after it wait
                // 585 ms.
                _ = Arrive(Math.Min(stagger++, 9) * 65).RunAsync(card, token);
            }
        }
        host.LayoutUpdated += Fitted;
        host.InvalidateMeasure();
    }

    private static readonly Animation Ease = Build(600,
        (0, [(ScaleTransform.ScaleXProperty, 1.03), (ScaleTransform.ScaleYProperty, 1.03)]),
        (1, [(ScaleTransform.ScaleXProperty, 1.0), (ScaleTransform.ScaleYProperty, 1.0)]));

    /// <summary>
    /// Not tied to the shared cancellation source, so Enter and Open do not cancel it.
    /// </summary>
    internal static void Settle(Control control) => _ = Ease.RunAsync(control);
}
