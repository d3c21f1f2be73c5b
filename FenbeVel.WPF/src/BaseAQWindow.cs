/*
 * Base window that is borderless, resizable with a grip, shown in the taskbar, centered on screen
 * and white. Transparency comes from UseTransparentChrome. It disposes a DataContext that
 * implements IDisposable when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace FenbeVel.WPF;

public class BaseAQWindow : RevitWindowBase
{
    public BaseAQWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = UseTransparentChrome;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Closed += (s, e) =>
        {
            // Checks whatever DataContext is set at close time, not the one set at construction.
            if (DataContext is IDisposable d)
                d.Dispose();
        };

        Background = Brushes.White; // ❗ QUAN TRỌNG
    }

/// <summary>
/// This is read inside the base constructor, so an override runs before the derived constructor's
/// body and must not depend on state set there.
/// </summary>
protected virtual bool UseTransparentChrome => true;
}
