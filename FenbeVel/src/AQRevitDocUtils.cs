/*
 * Null-tolerant helpers for reaching the active document and view, project information, Revit
 * links and views. Most of them return null, an empty string or an empty sequence instead of
 * throwing when the input is null or a Revit call fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace FenbeVel
{
    public static class AQRevitDocUtils
    {
        /// <summary>
        /// Any exception while reading the active UI document is swallowed and reported as null.
        /// </summary>
        public static Document GetActiveDocument(UIApplication uiapp)
        {
            try { return uiapp?.ActiveUIDocument?.Document; }
            catch { return null; }
        }

        public static View GetActiveView(Document doc)
        {
            try { return doc?.ActiveView; }
            catch { return null; }
        }

        public static bool IsDocumentModified(Document doc)
        {
            if (doc == null) return false;
            return doc.IsModified;
        }

        /// <summary>ProjectInfo only exists in project documents; loaded family documents have none.</summary>
        public static ProjectInfo GetProjectInfo(Document doc)
        {
            if (doc == null || doc.IsFamilyDocument) return null;
            try { return doc.ProjectInformation; }
            catch { return null; }
        }

        public static string GetProjectName(Document doc) { return GetProjectInfo(doc)?.Name ?? string.Empty; }
        public static string GetProjectNumber(Document doc) { return GetProjectInfo(doc)?.Number ?? string.Empty; }

        /// <summary>
        /// The collector is enumerated lazily, so the document is only queried when the caller
        /// iterates.
        /// </summary>
        public static IEnumerable<RevitLinkInstance> GetAllLinkedInstances(Document doc)
        {
            if (doc == null) return Enumerable.Empty<RevitLinkInstance>();
            return new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();
        }

        public static Document GetLinkedDoc(RevitLinkInstance linkInstance)
        {
            if (linkInstance == null) return null;
            try { return linkInstance.GetLinkDocument(); }
            catch { return null; }
        }

        /// <summary>
        /// Matches a case-insensitive substring of the link instance name and returns the first hit
        /// in collector order; a short name can match several links.
        /// </summary>
        public static RevitLinkInstance FindLinkByName(Document doc, string fileName)
        {
            if (doc == null || string.IsNullOrEmpty(fileName)) return null;
            string nameLower = fileName.ToLowerInvariant();

            return GetAllLinkedInstances(doc)
                .FirstOrDefault(li => li.Name.ToLowerInvariant().Contains(nameLower));
        }

        public static bool IsTemplate(View view) { return view?.IsTemplate ?? false; }

        /// <summary>
        /// Only non-template views of class T are returned.
        /// </summary>
        public static IEnumerable<T> GetViews<T>(Document doc) where T : View
        {
            if (doc == null) return Enumerable.Empty<T>();

            return new FilteredElementCollector(doc)
                .OfClass(typeof(T))
                .Cast<T>()
                .Where(v => !v.IsTemplate);
        }

        /// <summary>
        /// Matching is an exact, case-insensitive comparison of names; the first non-template view
        /// found wins, and templates with the same name are skipped.
        /// </summary>
        public static View FindViewByName(Document doc, string name)
        {
            if (doc == null || string.IsNullOrEmpty(name)) return null;

            return new FilteredElementCollector(doc)
                .OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(v => !v.IsTemplate && string.Equals(v.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
