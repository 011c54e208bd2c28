/*
 * Plays a short arrival animation on a WPF element. Opacity rises from 0 to 1 while a new
 * translate transform slides the element from offsetY down to 0, both eased out over the same
 * duration.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace IxmeTia;

internal static class MicroMotion
{
    /// <summary>Gentle fade + small Y lift for arrival (e.g. daily pick). Off in Safe Mode.</summary>
    public static void FadeIn(FrameworkElement? element, int durationMs = 200, double offsetY = 10)
    {
        if (element is null) return;
        if (App.SafeMode)
        {
            element.Opacity = 1;
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        element.Opacity = 1;
        var translate = new TranslateTransform(0, 0);
        // This replaces any existing render transform on the element, so each call starts from a
        // fresh offset.
        element.RenderTransform = translate;
        element.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(durationMs)) { EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd });
        translate.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(offsetY, 0, TimeSpan.FromMilliseconds(durationMs)) { EasingFunction = ease, FillBehavior = FillBehavior.HoldEnd });
    }
}
