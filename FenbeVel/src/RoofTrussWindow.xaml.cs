/*
 * Provides a Revit pick filter that accepts only elements in the Roofs category, and a WPF window
 * that disposes its data context after closing whenever that context implements IDisposable.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System;

namespace FenbeVel
{
    /// <summary>
    /// Selection filter that accepts Roof elements.
    /// </summary>
    public class RoofSelectionFilter : ISelectionFilter
    {
        public bool AllowElement(Autodesk.Revit.DB.Element elem)
        {
            // Compares the numeric value of the category id with the Roofs built-in category; null
            // elements and elements without a category fail before the cast.
            return elem != null && elem.Category != null && (BuiltInCategory)elem.Category.Id.Value == BuiltInCategory.OST_Roofs;
        }
        public bool AllowReference(Autodesk.Revit.DB.Reference reference, Autodesk.Revit.DB.XYZ position)
        {
            // Every reference passes, so filtering rests only on AllowElement.
            return true;
        }
    }

    public partial class RoofTrussWindow : FenbeVel.WPF.BaseAQWindow
    {
        public RoofTrussWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Dispose the view model when the window closes
            if (DataContext is IDisposable disposableViewModel)
            {
                disposableViewModel.Dispose();
            }
        }
    }
}
