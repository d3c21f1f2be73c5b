using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// View model of the SP Copy File window: two shared parameter files side by side ("Input" and
    /// "Comparison"), compared by name and GUID, with selected rows copied either way as pending
    /// rows that each side's Apply writes to its file.
    /// </summary>
    public sealed class SPCopyFileViewModel : StatusViewModelBase, IDisposable
    {
        private bool _isDisposed;

        public SPCopyFileSideModel Input { get; }
        public SPCopyFileSideModel Comparison { get; }

        public ICommand CopyToComparisonCommand { get; }
        public ICommand CopyToInputCommand { get; }

        public string CountsText =>
            $"Input: {Input?.Rows?.Count(r => r.IsSelected) ?? 0} selected | Comparison: {Comparison?.Rows?.Count(r => r.IsSelected) ?? 0} selected";

        public SPCopyFileViewModel()
        {
            var settings = AQSettingsManager.Load<SPCopyFileSettings>(SPCopyFileSettings.Key);
            Input = new SPCopyFileSideModel("Input", settings.InputPath, RefreshCounts, Compare);
            Comparison = new SPCopyFileSideModel("Comparison", settings.ComparisonPath, RefreshCounts, Compare);

            CopyToComparisonCommand = new RelayCommand(() => Copy(Input, Comparison));
            CopyToInputCommand = new RelayCommand(() => Copy(Comparison, Input));

            Input.TryLoadSavedPath();
            Comparison.TryLoadSavedPath();
        }

        private void RefreshCounts() => OnPropertyChanged(nameof(CountsText));

        private void Compare()
        {
            // Each side's Load calls back here, also while the other side is not loaded yet.
            if (Input == null || Comparison == null) return;
            Input.CompareWith(Comparison);
            Comparison.CompareWith(Input);
        }

        private void Copy(SPCopyFileSideModel source, SPCopyFileSideModel target)
        {
            if (string.IsNullOrWhiteSpace(target.FilePath))
            {
                AQMessageBox.ShowWarning("Load " + target.Title + " before copying into it.", "SP Copy File");
                return;
            }

            List<SPCopyFileRow> copies = CopyRows(source.Rows.Where(r => r.IsSelected), target.Rows, out int refused);
            foreach (SPCopyFileRow row in copies)
            {
                target.EnsureGroup(row.SpFileGroup, true);
                target.Rows.Insert(0, row);
            }
            Compare();
            StatusText = $"Copied {copies.Count} SP from {source.Title} to {target.Title} (pending)" +
                (refused > 0 ? $"; refused {refused} whose name or GUID {target.Title} already has." : ".");
        }

        /// <summary>
        /// Clones the rows to copy as "Copied Pending" rows (GUID, name, data type, raw fields,
        /// group). Rows marked Delete are left out; a row whose GUID or name (ignoring case) the
        /// target already has, or an earlier copy has, is refused and counted.
        /// </summary>
        internal static List<SPCopyFileRow> CopyRows(IEnumerable<SPCopyFileRow> rowsToCopy, IEnumerable<SPCopyFileRow> targetRows, out int refused)
        {
            refused = 0;
            var taken = targetRows.Where(r => !r.IsDelete).ToList();
            var copies = new List<SPCopyFileRow>();
            foreach (SPCopyFileRow row in rowsToCopy.Where(r => !r.IsDelete))
            {
                if (taken.Any(t => t.Guid == row.Guid || string.Equals(t.ParameterName, row.ParameterName, StringComparison.OrdinalIgnoreCase)))
                {
                    refused++;
                    continue;
                }
                var copy = new SPCopyFileRow
                {
                    ParameterName = row.ParameterName,
                    Guid = row.Guid,
                    DataType = row.DataType,
                    RawParts = row.RawParts,
                    SpFileGroup = row.SpFileGroup,
                    IsSelected = false,
                    CanApply = true,
                    Status = "Copied Pending"
                };
                copies.Add(copy);
                taken.Add(copy);
            }
            return copies;
        }

        /// <summary>Saves both paths and disposes both sides; a second call does nothing.</summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            AQSettingsManager.Save(SPCopyFileSettings.Key, new SPCopyFileSettings
            {
                InputPath = Input.FilePath ?? string.Empty,
                ComparisonPath = Comparison.FilePath ?? string.Empty
            });
            Input.Dispose();
            Comparison.Dispose();
        }
    }
}
