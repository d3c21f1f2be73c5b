/*
 * Grid of imported project parameters that adds a free-text search on top of the base class's
 * filtering.
 */
using System.Windows;
using System.Windows.Controls;

namespace FenbeVel.WPF.BeldaTra;

// ══════════════════════════════════════════════════════════════════════════════
// AQProjectParamGrid — DataGrid hiển thị danh sách Project Parameters được import
// Inherits filter base (SearchText + ShowAll/Ready/Warning/Error).
// ══════════════════════════════════════════════════════════════════════════════

public partial class AQProjectParamGrid : AQFilterGridBase
{
    public AQProjectParamGrid()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A blank search passes everything. Otherwise six named fields are joined with " | ", and the
    /// trimmed query is matched case-insensitively anywhere in that string.
    /// </summary>
    protected override bool ExtraFilter(object item)
    {
        if (string.IsNullOrWhiteSpace(SearchText)) return true;

        var q = SearchText.Trim();
        var fields = new[]
        {
            GetString(item, "Name"),
            GetString(item, "DataType"),
            GetString(item, "ScopeLabel"),
            GetString(item, "ParameterGroup"),
            GetString(item, "CategoriesJoined"),
            GetString(item, "StatusText"),
        };
        return string.Join(" | ", fields).IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
