using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace Quabelio.Desktop.Tools;

/// <summary>The program's few movements, played only while animations are on in Settings.</summary>
public static class Motion
{
    /// <summary>Whether anything moves; Settings sets it from the saved choice.</summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>Plays a named movement on a control: "Pop" brings it in from slightly smaller, fading up.</summary>
    public static void Play(Control target, string name)
    {
        if (!Enabled || name != "Pop")
        {
            return;
        }
        var pop = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(160),
            Easing = new CubicEaseOut(),
            Children =
            {
                new KeyFrame { Cue = new Cue(0), Setters = { new Setter(Visual.OpacityProperty, 0d), new Setter(ScaleTransform.ScaleXProperty, 0.96), new Setter(ScaleTransform.ScaleYProperty, 0.96) } },
                new KeyFrame { Cue = new Cue(1), Setters = { new Setter(Visual.OpacityProperty, 1d), new Setter(ScaleTransform.ScaleXProperty, 1d), new Setter(ScaleTransform.ScaleYProperty, 1d) } },
            },
        };
        pop.RunAsync(target).Forget();
    }
}
