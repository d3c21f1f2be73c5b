using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace FenbeVel.WPF;

/// <summary>
/// Title-bar parts for the borderless windows: an element with DragArea moves its window when
/// dragged, a button with CloseButton closes it.
/// </summary>
public static class AQWindowChrome
{
    public static readonly DependencyProperty DragAreaProperty =
        DependencyProperty.RegisterAttached("DragArea", typeof(bool), typeof(AQWindowChrome), new PropertyMetadata(false, OnDragAreaChanged));

    public static readonly DependencyProperty CloseButtonProperty =
        DependencyProperty.RegisterAttached("CloseButton", typeof(bool), typeof(AQWindowChrome), new PropertyMetadata(false, OnCloseButtonChanged));

    public static bool GetDragArea(DependencyObject d) => (bool)d.GetValue(DragAreaProperty);
    public static void SetDragArea(DependencyObject d, bool value) => d.SetValue(DragAreaProperty, value);
    public static bool GetCloseButton(DependencyObject d) => (bool)d.GetValue(CloseButtonProperty);
    public static void SetCloseButton(DependencyObject d, bool value) => d.SetValue(CloseButtonProperty, value);

    private static void OnDragAreaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is UIElement element && (bool)e.NewValue)
            element.MouseLeftButtonDown += (s, args) =>
            {
                if (args.ButtonState == MouseButtonState.Pressed) Window.GetWindow(element)?.DragMove();
            };
    }

    private static void OnCloseButtonChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is Button button && (bool)e.NewValue)
            button.Click += (s, args) => Window.GetWindow(button)?.Close();
    }
}
