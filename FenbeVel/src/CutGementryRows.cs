/*
 * Filters and groups CutGementry rows for a WPF list. It combines a text filter over category and
 * type, a mapping from status to bucket that drives a glyph, and a row wrapper that accepts
 * selection only for Ready items.
 */
using FenbeVel.WPF;
using Autodesk.Revit.DB;
using System;
using System.Linq;
using System.Windows;

namespace FenbeVel;

/// <summary>Chính sách lọc và phân nhóm trạng thái hiển thị CutGementry.</summary>
public static class CutGementryUiPolicy
{
    /// <summary>
    /// Every whitespace-separated token must appear, case-insensitively, in "category type"; "wall
    /// void" matches "Walls Void-Box", and an empty filter matches everything.
    /// </summary>
    public static bool Matches(string category, string type, string filter)
    {
        var text = (category ?? string.Empty) + " " + (type ?? string.Empty);
        return (filter ?? string.Empty)
            .Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
            .All(token => text.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public static string StatusBucket(CutGementryStatus status)
    {
        switch (status)
        {
            case CutGementryStatus.Ready:
            case CutGementryStatus.Previewed:
                return "Ready";
            case CutGementryStatus.Cut:
            case CutGementryStatus.Applied:
                return "Matched";
            case CutGementryStatus.SkippedGeometry:
            case CutGementryStatus.TransactionRolledBack:
                return "Error";
            default:
                return "Warning";
        }
    }
}

/// <summary>Dòng chọn cho UI CutGementry; chỉ dòng Ready mới chọn được.</summary>
public sealed class CutGementryRow : ViewModelBase
{
    private bool _selected;
    public CutGementryItem Data { get; }
    public bool CanSelect => Data.Status == CutGementryStatus.Ready;
    public string StatusBucket => CutGementryUiPolicy.StatusBucket(Data.Status);
    /// <summary>
    /// Buckets other than Error and Warning, namely Ready and Matched, show a check mark.
    /// </summary>
    public string StatusGlyph => StatusBucket == "Error" ? "✗" : StatusBucket == "Warning" ? "!" : "✓";
    /// <summary>
    /// Setting true on a row that cannot be selected stores false, so non-Ready rows never become
    /// selected.
    /// </summary>
    public bool IsSelected { get => _selected; set => SetProperty(ref _selected, CanSelect && value); }
    public CutGementryRow(CutGementryItem data) => Data = data;
}
