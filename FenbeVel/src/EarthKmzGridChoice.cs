using System;
using System.Collections.Generic;

namespace FenbeVel
{
    /// <summary>
    /// The grid choice the settings file keeps per project.
    /// <see cref="OriginEastingM"/>/<see cref="OriginNorthingM"/> are cached derived
    /// values.
    /// </summary>
    public sealed class EarthKmzGridChoice
    {
        public EarthKmzGridMode Mode { get; set; }

        /// <summary>
        /// Lon0 in degrees; NaN until the mode is actually resolved.
        /// </summary>
        public double Lon0Deg { get; set; } = double.NaN;
        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool Zone3 { get; set; } = true;

        public double TrueNorthDeg { get; set; }

        /// <summary>
        /// Cached, not a source of truth. NaN until resolved.
        /// </summary>
        public double OriginEastingM { get; set; } = double.NaN;
        public double OriginNorthingM { get; set; } = double.NaN;

        /// <summary>
        /// Picked point in model feet; NaN when nothing was picked.
        /// </summary>
        public double PickedXFeet { get; set; } = double.NaN;
        public double PickedYFeet { get; set; } = double.NaN;

        /// <summary>
        /// Human readable and safe to persist.
        /// </summary>
        public string LatLonText { get; set; }

        public string AnchorLabel { get; set; }

        public EarthKmzGridChoice()
        {
        }
    }

    public sealed class EarthKmzSettings
    {
        /// <summary>
        /// Keys compare case-insensitively, so the same file path in different letter case maps to
        /// one entry.
        /// </summary>
        public Dictionary<string, EarthKmzGridChoice> PerDocument
        {
            get; set;
        } = new Dictionary<string, EarthKmzGridChoice>(
                StringComparer.OrdinalIgnoreCase);

        public const string ToolName = "EarthKmz";

        /// <summary>
        /// Document identity for the settings table: the path of a saved
        /// document, otherwise its title.
        /// </summary>
        public static string KeyFor(Autodesk.Revit.DB.Document doc)
        {
            // A null document gives an empty key, which For and Remember both ignore.
            if (doc == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(doc.PathName))
                return doc.PathName;
            // An unsaved document is keyed by title, so two unsaved documents with the same title
            // share one entry.
            return doc.Title;
        }

        public EarthKmzGridChoice For(string key)
        {
            // PerDocument can be set to null through its setter; lookups then find nothing.
            if (string.IsNullOrEmpty(key) || PerDocument == null) return null;
            EarthKmzGridChoice c;
            return PerDocument.TryGetValue(key, out c) ? c : null;
        }

        public void Remember(string key, EarthKmzGridChoice choice)
        {
            // Null choices are ignored, so an existing entry can never be cleared through this
            // method.
            if (string.IsNullOrEmpty(key) || choice == null) return;
            if (PerDocument == null)
                PerDocument = new Dictionary<string, EarthKmzGridChoice>(
                    StringComparer.OrdinalIgnoreCase);
            // Overwrites any earlier choice for the same key.
            PerDocument[key] = choice;
        }
    }
}
