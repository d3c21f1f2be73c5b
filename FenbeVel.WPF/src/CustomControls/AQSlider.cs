using System.Windows;
using System.Windows.Controls;

namespace FenbeVel.WPF;

/// <summary>Slider whose value snaps to multiples of <see cref="Tick"/> (no snapping when Tick is 0).</summary>
public class AQSlider : Slider
{
    public static readonly DependencyProperty TickProperty =
        DependencyProperty.Register(nameof(Tick), typeof(double), typeof(AQSlider),
            new PropertyMetadata(0d, (d, e) => ((AQSlider)d).ApplyTick()));

    public double Tick
    {
        get => (double)GetValue(TickProperty);
        set => SetValue(TickProperty, value);
    }

    private void ApplyTick()
    {
        TickFrequency = Tick;
        IsSnapToTickEnabled = Tick > 0;
    }
}
