using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Autodesk.Revit.UI;

namespace FenbeVel.WPF;

/// <summary>Base of the view models: property change notification.</summary>
public abstract class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>Sets the field and notifies; returns false when the value did not change.</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>A view model with a status line and a busy flag.</summary>
public abstract class StatusViewModelBase : ViewModelBase
{
    private string _statusText;
    private bool _isLoading;

    public string StatusText
    {
        get => _statusText;
        set => SetProperty(ref _statusText, value);
    }

    public bool IsLoading
    {
        get => _isLoading;
        set => SetProperty(ref _isLoading, value);
    }
}

/// <summary>A view model that calls the Revit API through the shared action queue.</summary>
public abstract class RevitViewModelBase : StatusViewModelBase
{
    private double _progressValue;
    private int _itemCount;
    private int _selectedCount;

    protected RevitViewModelBase()
    {
        // The queue's ExternalEvent must be created in Revit's API context, which is where view
        // models are built (commands, start-up); a later button click is not.
        _ = AQRevitActionQueue.Shared;
    }

    /// <summary>Progress in percent (0–100).</summary>
    public double ProgressValue
    {
        get => _progressValue;
        set => SetProperty(ref _progressValue, value);
    }

    public int ItemCount
    {
        get => _itemCount;
        set => SetProperty(ref _itemCount, value);
    }

    public int SelectedCount
    {
        get => _selectedCount;
        set => SetProperty(ref _selectedCount, value);
    }

    /// <summary>Runs the action in Revit's API context; onError gets any exception it throws.</summary>
    protected void RaiseRevit(Action<UIApplication> action, Action<Exception> onError = null)
    {
        AQRevitActionQueue.Shared.Enqueue(action, onError);
    }
}
