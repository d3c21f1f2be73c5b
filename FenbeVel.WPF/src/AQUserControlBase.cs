/*
 * A UserControl base that runs its registered cleanup actions once for each load and unload.
 * Loaded clears the done flag and calls OnLoadedCore. Unloaded, unless already done, runs the
 * actions newest-first and logs and swallows each failure. It then empties the list and calls
 * OnCleanup. Because the list is emptied, actions must be registered again, for example in
 * OnLoadedCore, to run on a later unload.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FenbeVel.WPF;

public abstract class AQUserControlBase : UserControl
{
    private readonly List<Action> _cleanupActions = new List<Action>();
    /// <summary>
    /// Starts as true, so an Unloaded that arrives before any Loaded does nothing.
    /// </summary>
    private bool _cleaned = true;

    protected AQUserControlBase()
    {
        Loaded += OnLoadedInternal;
        Unloaded += OnUnloadedInternal;
    }

    protected void RegisterCleanup(Action cleanup)
    {
        if (cleanup != null)
            _cleanupActions.Add(cleanup);
    }

    protected virtual void OnLoadedCore()
    {
    }

    protected virtual void OnCleanup()
    {
    }

    private void OnLoadedInternal(object sender, RoutedEventArgs e)
    {
        _cleaned = false;
        OnLoadedCore();
    }

    private void OnUnloadedInternal(object sender, RoutedEventArgs e)
    {
        if (_cleaned)
            return;
        _cleaned = true;
        // Reverse order undoes the most recently registered setup first.
        for (int i = _cleanupActions.Count - 1; i >= 0; i--)
        {
            try
            {
                _cleanupActions[i]?.Invoke();
            }
            catch (Exception ex)
            {
                AQLogger.ErrorSilent("AQUserControlBase cleanup failed.", ex);
            }
        }
        _cleanupActions.Clear();
        OnCleanup();
    }
}
