using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.UI;

namespace FenbeVel.WPF;

/// <summary>
/// Base of every FenbeVel window: one open window per type, shown modeless and owned by Revit's
/// main window.
/// </summary>
public class RevitWindowBase : Window
{
    private static UIApplication _uiapp;
    private static readonly Dictionary<Type, Window> _openWindows = new Dictionary<Type, Window>();

    public RevitWindowBase()
    {
        // Brushes, styles and converters that the window XAML names by key.
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("pack://application:,,,/FenbeVel.WPF;component/src/Theme.xaml") });
    }

    /// <summary>
    /// Called by each command before it opens a window. Revit has no WPF Application, and view
    /// models reach the UI thread through Application.Current.Dispatcher, so one is made here.
    /// </summary>
    public static void Init(UIApplication uiapp)
    {
        _uiapp = uiapp;
        if (Application.Current == null)
            new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
    }

    /// <summary>
    /// Brings the open window of type T to the front, or builds one with the factory and shows it
    /// modeless. Returns the window shown.
    /// </summary>
    public static T ShowSingle<T>(Func<T> factory) where T : Window
    {
        if (_openWindows.TryGetValue(typeof(T), out Window open))
        {
            if (open.WindowState == WindowState.Minimized)
                open.WindowState = WindowState.Normal;
            open.Activate();
            return (T)open;
        }

        T window = factory();
        if (_uiapp != null && _uiapp.MainWindowHandle != IntPtr.Zero)
            new WindowInteropHelper(window).Owner = _uiapp.MainWindowHandle;
        _openWindows[typeof(T)] = window;
        window.Closed += (s, e) => _openWindows.Remove(typeof(T));
        window.Show();
        return window;
    }

    /// <summary>Name under which a window keeps its own settings; null when it keeps none.</summary>
    protected virtual string SettingsKey => null;
}
