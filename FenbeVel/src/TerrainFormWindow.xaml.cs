using FenbeVel.WPF;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace FenbeVel
{
    public partial class TerrainFormWindow : BaseAQWindow
    {
        // ▼ Snapshot lưu danh sách đang multi-select lúc bấm dropdown/LostFocus
        private readonly List<TerrainPeakItem> _fillSnapshot = new List<TerrainPeakItem>();

        public TerrainFormWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs after each selection change. A single-row click that lands inside the snapshot
        /// keeps it, so the edit commit that follows still fans out to the rows that were
        /// multi-selected before.
        /// </summary>
        private void PeaksGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selected = PeaksGrid.SelectedItems.OfType<TerrainPeakItem>().ToList();

            (DataContext as TerrainFormViewModel)?.UpdateSelection(selected);

            // snapshot — chỉ cập nhật khi ≥2 dòng được chọn
            // giữ snapshot khi chọn trống/1 dòng (để ComboBox/TextBox vẫn apply được)
            if (selected.Count >= 2)
            {
                // Copies the rows rather than holding SelectedItems, because the grid can drop the
                // multi-selection when a cell enters edit mode.
                _fillSnapshot.Clear();
                _fillSnapshot.AddRange(selected);
            }
            else if (selected.Count == 0 || (selected.Count == 1 && !_fillSnapshot.Contains(selected[0])))
            {
                // Chọn 1 dòng ngoài snapshot → xoá snapshot (drag 1 ô thường)
                _fillSnapshot.Clear();
            }
            // selected.Count == 1 && ở trong snapshot → giữ nguyên snapshot
        }

        /// <summary>
        /// Fans one committed cell edit out to every other row in the snapshot. Nothing happens
        /// unless the edited row itself belongs to a snapshot of two or more rows.
        /// </summary>
        private void PeaksGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Chỉ fill khi commit edit, không fill khi Cancel (Esc)
            if (e.EditAction != DataGridEditAction.Commit) return;

            var row = e.Row.Item as TerrainPeakItem;
            if (row == null) return;

            // Chỉ fill khi có ≥2 dòng đang trong snapshot
            if (_fillSnapshot.Count <= 1 || !_fillSnapshot.Contains(row)) return;

            // The column is found by its header text, so renaming a header in XAML silently stops
            // the fill for that column.
            var header = e.Column.Header as string;

            // Trường hợp ComboBox (Profile / HeightReference)
            if (e.EditingElement is System.Windows.Controls.ComboBox combo)
            {
                // The value is read once, outside the lambda, so every row gets the same selection
                // even if the combo changes later.
                var value = combo.SelectedItem;
                ApplyToSnapshot(row, item =>
                {
                    if (header == "Profile" && value is PeakFalloffProfile p)
                        item.Profile = p;
                    else if (header == "Height Ref" && value is TerrainHeightReference r)
                        item.HeightReference = r;
                });
                return;
            }

            // Trường hợp TextBox (Height / Top R)
            if (e.EditingElement is System.Windows.Controls.TextBox txt &&
                double.TryParse(txt.Text, out double num))
            {
                // Text that does not parse as a double fills nothing. The edited row keeps
                // whatever its own binding makes of the text.
                ApplyToSnapshot(row, item =>
                {
                    if (header == "Height (mm)")   item.HeightMm     = num;
                    else if (header == "Top R (mm)") item.TopRadiusMm = num;
                });
            }
        }

        // ▼ TextBox mirror: dùng LostFocus (commit khi rời focus) thay vì CellEditEnding (chưa commit)
        private void SlopeWidthBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Same guards as CellEditEnding. Only rows flagged IsWidthFoot take the width; the
            // rest of the snapshot stays as it is.
            if (!(sender is System.Windows.Controls.TextBox tb) || !(tb.DataContext is TerrainPeakItem row)) return;
            if (_fillSnapshot.Count <= 1 || !_fillSnapshot.Contains(row)) return;
            if (!double.TryParse(tb.Text, out double num)) return;
            ApplyToSnapshot(row, item =>
            {
                if (item.IsWidthFoot) item.SlopeWidthMm = num;
            });
        }

        private void CornerSoftBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Only rows flagged IsSoftCornerRow take the value; other snapshot rows are skipped
            // without notice.
            if (!(sender is System.Windows.Controls.TextBox tb) || !(tb.DataContext is TerrainPeakItem row)) return;
            if (_fillSnapshot.Count <= 1 || !_fillSnapshot.Contains(row)) return;
            if (!double.TryParse(tb.Text, out double num)) return;
            ApplyToSnapshot(row, item =>
            {
                if (item.IsSoftCornerRow) item.CornerSoftMm = num;
            });
        }

        // ▼ ComboBox trong cell mirror: DropDownClosed commit selection
        private void RowComboBox_DropDownClosed(object sender, EventArgs e)
        {
            // The Tag tells which combo closed. Only "RefLevel" is handled, and only rows with
            // IsFromLevelRow set receive it.
            if (!(sender is System.Windows.Controls.ComboBox cb) || !(cb.DataContext is TerrainPeakItem row)) return;
            if (_fillSnapshot.Count <= 1 || !_fillSnapshot.Contains(row)) return;
            var value = cb.SelectedItem;
            var which = cb.Tag as string;
            ApplyToSnapshot(row, item =>
            {
                if (which == "RefLevel" && value is ComboItem ci && item.IsFromLevelRow)
                    item.RefLevel = ci;
            });
        }

        /// <summary>
        /// The source row is skipped because its binding has already stored the value. A duplicate
        /// entry in the snapshot would get the value twice.
        /// </summary>
        private void ApplyToSnapshot(TerrainPeakItem source, Action<TerrainPeakItem> apply)
        {
            foreach (var item in _fillSnapshot)
            {
                if (item == source) continue; // source đã commit bởi tool rồi
                apply(item);
            }
        }
    }
}
