/*
 * Places a length in millimetres on a repeating cycle taken from AQLoBanProfile. The cycle is
 * split into equal palaces, each divided into equal small palaces, and each palace is marked good
 * or not. Analyze reports the palace under the measurement and its absolute span, and flags when
 * the value sits near an edge where good and bad meet. FillRecommendations then searches the
 * neighbouring cycles for the closest whole-millimetre good values below and above. It uses the
 * LastWholeMm and FirstWholeMm helpers for this.
 */
using System;

namespace FenbeVel
{
    public static class AQLoBanCalculator
    {
        public const double MmPerFoot = 304.8;
        public const double DefaultBoundaryMm = 0.5;
        public const double SnapMm = 1.0;

        /// <summary>
        /// Converts feet to millimetres at exactly 304.8 mm per foot before the normal analysis.
        /// </summary>
        public static AQLoBanAnalysis AnalyzeFeet(double feet, AQLoBanProfileKind kind, double boundaryMm = DefaultBoundaryMm)
        {
            return Analyze(feet * MmPerFoot, kind, boundaryMm);
        }

        public static AQLoBanAnalysis Analyze(double measurementMm, AQLoBanProfileKind kind, double boundaryMm = DefaultBoundaryMm)
        {
            var result = new AQLoBanAnalysis { MeasurementMm = measurementMm, ProfileKind = kind, DataVersion = "1" };
            // NaN, infinite, zero or negative input returns early with Error set, before Success
            // is set and before any profile lookup.
            if (double.IsNaN(measurementMm) || double.IsInfinity(measurementMm) || measurementMm <= 0)
            {
                result.Error = "Kích thước phải lớn hơn 0 mm.";
                return result;
            }

            var profile = AQLoBanProfile.Get(kind);
            result.ProfileId = profile.Id;
            result.CycleMm = profile.CycleMm;
            result.Success = true;

            double cycle = profile.CycleMm;
            // The remainder gives the position inside the current cycle. A remainder that lands at
            // or within 1e-9 of the full cycle length through rounding is folded back to 0, so it
            // does not point past the last palace.
            double pos = measurementMm % cycle;
            if (pos < 0) pos += cycle;
            if (pos >= cycle || AlmostEqual(pos, cycle)) pos = 0;

            result.PositionMm = pos;

            int palaceCount = profile.Palaces.Count;
            double width = cycle / palaceCount;
            // With a 400 mm cycle of 8 palaces, for example, width is 50. A measurement of 1030
            // gives pos 230 and index 4, and cycleStart is 800, so the palace spans 1000 to 1050.
            // The clamps guard index against floating-point edge values.
            int index = (int)Math.Floor(pos / width);
            if (index < 0) index = 0;
            if (index >= palaceCount) index = palaceCount - 1;

            var palace = profile.Palaces[index];
            result.PalaceIndex = index;
            result.PalaceName = palace.Name;
            result.IsGood = palace.IsGood;

            double startPos = index * width;
            double endPos = (index + 1) * width;
            double cycleStart = measurementMm - pos;
            result.PalaceStartMm = cycleStart + startPos;
            result.PalaceEndMm = cycleStart + endPos;

            int smallCount = palace.SmallNames.Count;
            if (smallCount > 0)
            {
                double smallWidth = width / smallCount;
                // The same equal-split rule, applied within the palace: (pos - startPos) /
                // smallWidth picks the small palace.
                int smallIndex = (int)Math.Floor((pos - startPos) / smallWidth);
                if (smallIndex < 0) smallIndex = 0;
                if (smallIndex >= smallCount) smallIndex = smallCount - 1;
                result.SmallPalaceName = palace.SmallNames[smallIndex];
            }

            // Neighbours wrap around the cycle, so palace 0's previous palace is the last one.
            bool previousGood = profile.Palaces[(index - 1 + palaceCount) % palaceCount].IsGood;
            bool nextGood = profile.Palaces[(index + 1) % palaceCount].IsGood;
            double deltaStart = pos - startPos;
            double deltaEnd = endPos - pos;
            // A boundary is only reported when the value lies within boundaryMm of an edge and the
            // palace across that edge has the opposite good/bad status. Edges between two good or
            // two bad palaces never count.
            result.IsBoundary = (deltaStart <= boundaryMm && previousGood != palace.IsGood)
                || (deltaEnd <= boundaryMm && nextGood != palace.IsGood);

            FillRecommendations(result, profile, measurementMm, pos, cycleStart, width);
            return result;
        }

        private static void FillRecommendations(AQLoBanAnalysis result, AQLoBanProfile profile, double measurementMm, double pos, double cycleStart, double palaceWidth)
        {
            // A value already in a good palace is its own nearest good value with delta 0. The
            // scan below still runs so that the below/above suggestions are filled in.
            if (result.IsGood) { result.NearestGoodMm = measurementMm; result.DeltaToNearestGoodMm = 0; }

            var nextLow = new GoodSnap();
            var nextHigh = new GoodSnap();
            bool hasLow = false, hasHigh = false;
            // Checks good palaces in the previous, current and next cycle. This ensures a
            // candidate is found on each side even when the measurement is in the first or last
            // palace of its cycle.
            for (int offset = -1; offset <= 1; offset++)
            {
                double offsetStart = cycleStart + offset * profile.CycleMm;
                for (int i = 0; i < profile.Palaces.Count; i++)
                {
                    if (!profile.Palaces[i].IsGood) continue;
                    double start = offsetStart + i * palaceWidth;
                    double end = offsetStart + (i + 1) * palaceWidth;
                    double low = LastWholeMm(start, end);
                    double high = FirstWholeMm(start, end);
                    // Keeps the largest positive whole-mm good value strictly below the
                    // measurement, and the smallest one strictly above it. The 1e-9 margin keeps
                    // the measurement itself from counting as its own neighbour.
                    if (low > 0 && low < measurementMm - 0.000000001 && (!hasLow || low > nextLow.Mm)) { nextLow = new GoodSnap(low, profile.Palaces[i].Name); hasLow = true; }
                    if (high > 0 && high > measurementMm + 0.000000001 && (!hasHigh || high < nextHigh.Mm)) { nextHigh = new GoodSnap(high, profile.Palaces[i].Name); hasHigh = true; }
                }
            }

            if (hasLow) { result.NextGoodBelowMm = nextLow.Mm; result.NextGoodBelowPalace = nextLow.Palace; }
            if (hasHigh) { result.NextGoodAboveMm = nextHigh.Mm; result.NextGoodAbovePalace = nextHigh.Palace; }
            if (result.IsGood) return;
            // Picks the closer side, with a tie going to the lower value. DeltaToNearestGoodMm is
            // negative when moving down, e.g. measurement 1030 with good values 999 and 1050 gives
            // nearest 1050 and delta +20.
            if (hasLow && hasHigh)
            {
                double lowDelta = measurementMm - nextLow.Mm;
                double highDelta = nextHigh.Mm - measurementMm;
                if (highDelta < lowDelta) { result.NearestGoodMm = nextHigh.Mm; result.DeltaToNearestGoodMm = highDelta; }
                else { result.NearestGoodMm = nextLow.Mm; result.DeltaToNearestGoodMm = -lowDelta; }
            }
            else if (hasLow) { result.NearestGoodMm = nextLow.Mm; result.DeltaToNearestGoodMm = nextLow.Mm - measurementMm; }
            else if (hasHigh) { result.NearestGoodMm = nextHigh.Mm; result.DeltaToNearestGoodMm = nextHigh.Mm - measurementMm; }
        }

        public static double LastWholeMm(double start, double end)
        {
            // Returns the largest whole millimetre strictly below end, since end belongs to the
            // next palace: (1000, 1050) gives 1049. If no whole number fits, e.g. (10.2, 10.8), it
            // returns start.
            double whole = Math.Floor(end - 0.000000001);
            return whole < start ? start : whole;
        }

        public static double FirstWholeMm(double start, double end)
        {
            // Returns the smallest whole millimetre at or after start that is still before end:
            // (1000.2, 1050) gives 1001. If the palace holds no whole number, e.g. (10.2, 10.8),
            // it returns start.
            double whole = Math.Ceiling(start);
            if (whole >= end) return start;
            if (whole < start) whole = start;
            return whole;
        }

        private static bool AlmostEqual(double a, double b) { return Math.Abs(a - b) <= 0.000000001; }
        private readonly struct GoodSnap { public readonly double Mm; public readonly string Palace; public GoodSnap(double mm, string palace) { Mm = mm; Palace = palace; } }
    }
}
