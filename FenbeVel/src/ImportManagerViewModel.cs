/*
 * Loads the document's CAD import and link rows through ImportManagerEngine.CollectRows into Rows,
 * which the grid sees through FilteredRows, filtered by search text and status. Delete, show and
 * reload each act on the ticked rows. Each of them, like loading, passes its work to RaiseRevit
 * along with Fail as the error handler. Rows and status updates go back through the UI dispatcher.
 * IsLoading blocks the commands from when an action starts until the reload that follows it
 * finishes or Fail runs.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FenbeVel.WPF;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace FenbeVel
{
    /// <summary>
    /// Lists the document's CAD imports and links, filters them by search text and status, and
    /// deletes, shows or reloads the ticked rows through ImportManagerEngine.
    /// </summary>
    public class ImportManagerViewModel : RevitViewModelBase, IDisposable
    {
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        private readonly Window _window;
        private bool _isDisposed;
        private string _searchText = string.Empty;
        /// <summary>
        /// Starts on StatusAll, the first entry of StatusFilters.
        /// </summary>
        private string _selectedStatusFilter = ImportManagerEngine.StatusAll;

        public ObservableCollection<ImportItemRow> Rows { get; } = new();
        public ICollectionView FilteredRows { get; }

        public IReadOnlyList<string> StatusFilters { get; } = new[]
        {
            ImportManagerEngine.StatusAll, AQStatusHelper.Ready, AQStatusHelper.Warning, AQStatusHelper.Error
        };

        public string SearchText
        {
            get => _searchText;
            // SetProperty returns true only on a real change, so Refresh reruns the filter over
            // every row only when the text differs.
            set { if (SetProperty(ref _searchText, value)) FilteredRows.Refresh(); }
        }

        public string SelectedStatusFilter
        {
            get => _selectedStatusFilter;
            set { if (SetProperty(ref _selectedStatusFilter, value)) FilteredRows.Refresh(); }
        }

        public ICommand RefreshCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand ShowInViewCommand { get; }
        public ICommand ReloadCommand { get; }
        public ICommand CloseCommand { get; }

        public ImportManagerViewModel(UIDocument uidoc, Window window)
        {
            _uidoc = uidoc;
            _doc = uidoc.Document;
            _window = window;

            FilteredRows = CollectionViewSource.GetDefaultView(Rows);
            // The filter reads SearchText and SelectedStatusFilter when it runs, so the setters
            // only need to call Refresh.
            FilteredRows.Filter = o => o is ImportItemRow row
                && ImportManagerEngine.Matches(row, SearchText, SelectedStatusFilter);

            RefreshCommand = new RelayCommand(() => LoadRows(null), () => !IsLoading);
            // Delete and show need at least one ticked row; these checks run again when LoadRows
            // or Fail asks for a requery.
            DeleteCommand = new RelayCommand(DeleteTicked, () => !IsLoading && Rows.Any(r => r.IsSelected));
            ShowInViewCommand = new RelayCommand(ShowTicked, () => !IsLoading && Rows.Any(r => r.IsSelected));
            // Ticked imports alone leave reload disabled; at least one ticked row must have
            // ModeLabel "Link".
            ReloadCommand = new RelayCommand(ReloadTicked,
                () => !IsLoading && Rows.Any(r => r.IsSelected && r.ModeLabel == "Link"));
            CloseCommand = new RelayCommand(() => _window?.Close());

            // doneText is null here, so the status line shows the counts.
            LoadRows(null);
        }

        /// <summary>Reads the rows again; doneText, when given, replaces the count in the status line.</summary>
        private void LoadRows(string doneText)
        {
            IsLoading = true;
            StatusText = "Loading...";
            RaiseRevit(app =>
            {
                var rows = ImportManagerEngine.CollectRows(_doc);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Rows.Clear();
                    foreach (var row in rows) Rows.Add(row);
                    ItemCount = Rows.Count;
                    IsLoading = false;
                    // For example, 3 Link rows and 2 Import rows give "3 links, 2 imports."; rows
                    // with any other label are not counted.
                    StatusText = doneText ?? $"{rows.Count(r => r.ModeLabel == "Link")} links, {rows.Count(r => r.ModeLabel == "Import")} imports.";
                    // Asks WPF to check CanExecute again now that IsLoading is false, so the
                    // buttons update without any user input.
                    CommandManager.InvalidateRequerySuggested();
                });
            }, ex => Fail("Load", ex));
        }

        private void DeleteTicked()
        {
            // Reads Rows rather than FilteredRows, so ticked rows hidden by the current filter are
            // deleted too.
            var ids = Rows.Where(r => r.IsSelected).Select(r => r.ImportId).ToList();
            // Declining returns before IsLoading is set, so the window is left as it was.
            if (!AQMessageBox.ShowQuestion($"Xoá {ids.Count} CAD import/link đã chọn khỏi model?")) return;

            IsLoading = true;
            RaiseRevit(app =>
            {
                int deleted = ImportManagerEngine.DeleteImports(_doc, ids);
                // LoadRows sets IsLoading again and clears it at the end, and its status text is
                // this count, e.g. "Deleted 2 item(s)."
                Application.Current.Dispatcher.Invoke(() => LoadRows($"Deleted {deleted} item(s)."));
            }, ex => Fail("Delete", ex));
        }

        private void ShowTicked()
        {
            var ids = Rows.Where(r => r.IsSelected).Select(r => r.ImportId).ToList();
            RaiseRevit(app =>
            {
                // Replaces the user's selection with the ticked elements before bringing them into
                // view; no rows change, so IsLoading is not used.
                _uidoc.Selection.SetElementIds(ids);
                _uidoc.ShowElements(ids);
            }, ex => Fail("Show", ex));
        }

        private void ReloadTicked()
        {
            // Collects TypeId rather than ImportId, because ReloadLinks is given types.
            var typeIds = Rows.Where(r => r.IsSelected && r.ModeLabel == "Link").Select(r => r.TypeId).ToList();
            IsLoading = true;
            RaiseRevit(app =>
            {
                int reloaded = ImportManagerEngine.ReloadLinks(_doc, typeIds);
                Application.Current.Dispatcher.Invoke(() => LoadRows($"Reloaded {reloaded} link(s)."));
            }, ex => Fail("Reload", ex));
        }

        private void Fail(string action, Exception ex)
        {
            // Logs first, then posts the message to the status line through the dispatcher, as the
            // success paths do.
            AQLogger.ErrorSilent("ImportManager." + action, ex);
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Clearing IsLoading here re-enables the commands after a failure, since no reload
                // follows.
                IsLoading = false;
                StatusText = $"{action} failed: {ex.Message}";
                CommandManager.InvalidateRequerySuggested();
            });
        }

        public void Dispose()
        {
            // BaseAQWindow.Closed disposes the DataContext; a second call does nothing.
            if (_isDisposed) return;
            _isDisposed = true;
            // Only empties the row list; the document and window fields are kept.
            Rows.Clear();
        }
    }
}
