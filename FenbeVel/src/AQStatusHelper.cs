using System.Windows.Media;

namespace FenbeVel
{
    /// <summary>Shared bucket-to-glyph and bucket-to-color mapping for tri-state cell indicators.
    /// Pure static helpers with no WPF binding dependency, so the logic can be unit-tested.</summary>
    public static class AQStatusHelper
    {
        /// <summary>Bucket names shared by the rows and the glyph/colour maps.</summary>
        public const string Ready = "Ready";
        public const string Warning = "Warning";
        public const string Error = "Error";

        /// <summary>Maps a bucket name to its indicator glyph.
        /// Ready is the same neutral check as Matched - a set but unmatched parameter counts as set.</summary>
        public static string GlyphFor(string bucket)
        {
            switch (bucket)
            {
                // Ready and Matched share one glyph but keep separate colours.
                case "Ready":   return "\u2713"; // neutral check - parameter is set
                case "Matched": return "\u2713"; // same neutral check
                case "Warning": return "\u26A0"; // warning triangle - will be skipped
                case "Error":   return "\u2717"; // X - conflicting values
                // Any unknown bucket name, including null, falls to the dash.
                default:        return "\u2013"; // dash - empty / no data
            }
        }

        /// <summary>Derives the bucket name from the two flag properties on a row.
        /// Precedence: Error > Warning > Ready.</summary>
        public static string BucketFrom(bool hasError, bool hasWarning)
        {
            // Error wins when both flags are set, so a row is never shown as both.
            if (hasError) return "Error";
            if (hasWarning) return "Warning";
            return "Ready";
        }

        /// <summary>Maps a bucket name to its indicator foreground color, with a card grey
        /// for the empty bucket so blank cells stay quiet.</summary>
        public static Color ForegroundColorFor(string bucket)
        {
            switch (bucket)
            {
                case "Ready":   return Color.FromRgb( 76, 175,  80); // green - parameter is set
                case "Matched": return Color.FromRgb( 21, 101, 192); // blue  - value matches expected
                case "Warning": return Color.FromRgb(255, 160,   0); // amber - will be skipped
                case "Error":   return Color.FromRgb(244,  67,  54); // red   - conflicting values
                default:        return Color.FromRgb(214, 220, 225); // card grey - empty, no flag
            }
        }
    }
}
