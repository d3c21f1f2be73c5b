using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace FenbeVel;

/// <summary>
/// Thin wrapper over the native PrintManager.ViewSheetSetting API for
/// reading the print order of a ViewSheetSet and writing a new one back.
/// </summary>
public static class SheetOrderEngine
{
    /// <summary>
    /// Return the print order of <paramref name="set"/> as the ordered list
    /// of ElementIds. Uses ViewSheetSet.OrderedViewList when it yields
    /// anything, otherwise falls back to enumerating set.Views.
    /// </summary>
    public static List<ElementId> GetOrder(ViewSheetSet set)
    {
        // A null set yields an empty order rather than throwing.
        if (set == null) return new List<ElementId>();

        try
        {
            // Reads the explicit order first; an empty list or exception falls back to set.Views,
            // whose order may differ.
            IReadOnlyList<View> ordered = set.OrderedViewList;
            if (ordered != null && ordered.Count > 0)
                return ordered.Select(v => v.Id).ToList();
        }
        catch { /* fall through to enumeration */ }

        try
        {
            return set.Views.Cast<View>().Select(v => v.Id).ToList();
        }
        catch { return new List<ElementId>(); }
    }

    /// <summary>
    /// Write a new OrderedViewList to the named set using the native
    /// ViewSheetSetting + Save() API. Returns the number of views written;
    /// ids that don't resolve to a View are skipped.
    /// </summary>
    public static int ApplyOrder(Document doc, string setName, IList<ElementId> orderedIds)
    {
        // Argument checks run before any transaction starts, so a failure here leaves the model
        // untouched.
        if (string.IsNullOrWhiteSpace(setName))
            throw new InvalidOperationException("Chưa chọn set.");
        if (orderedIds == null || orderedIds.Count == 0)
            throw new InvalidOperationException("Danh sách thứ tự rỗng.");

        // Keep only existing View elements.
        var views = new List<View>(orderedIds.Count);
        foreach (var id in orderedIds)
        {
            // Ids that no longer resolve to a View are dropped silently; the returned count
            // reflects only survivors.
            if (doc.GetElement(id) is View v) views.Add(v);
        }
        if (views.Count == 0)
            throw new InvalidOperationException(
                "Không còn view/sheet nào hợp lệ trong set.");

        // Disposing the transaction without Commit rolls it back, so the throw when the set is
        // missing undoes Start.
        using var tx = new Transaction(doc, "AQProSheet: Edit Print Order");
        tx.Start();

        // Look the set up by name inside the transaction.
        var target = new FilteredElementCollector(doc)
            .OfClass(typeof(ViewSheetSet))
            .Cast<ViewSheetSet>()
            .FirstOrDefault(s => s.Name.Equals(
                setName, StringComparison.OrdinalIgnoreCase));
        if (target == null)
        {
            throw new InvalidOperationException(
                $"Không tìm thấy set \"{setName}\" trong model.");
        }

        // ── Stage 1: configure PrintManager to target the chosen set ────────
        var pm = doc.PrintManager;
        // The set selection only applies to Select-range printing, so the range is switched first.
        pm.PrintRange = PrintRange.Select;

        var setting = pm.ViewSheetSetting;
        setting.CurrentViewSheetSet = target;

        // ── Stage 2: write the ordered list + Save() ───────────────────────
        var current = setting.CurrentViewSheetSet;
        // Turning off automatic ordering is required before an explicit OrderedViewList is kept.
        current.IsAutomatic = false;
        current.OrderedViewList = views;
        // Save persists the edited set; without it the order change stays only in the current
        // setting.
        setting.Save();

        tx.Commit();
        return views.Count;
    }
}
