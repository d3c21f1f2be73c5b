/*
 * Holds limits and checks for dividing parts: whether volume is kept within tolerance, which
 * original categories and gap values are accepted, and which part ids a division targets.
 */
using System;

namespace FenbeVel;

public static class AQWallPartPolicy
{
    public const int MaxCuts = 4000;
    public const double AbsoluteVolumeToleranceMm3 = 1;
    public const double RelativeVolumeTolerance = .001;
    public static bool VolumeConserved(double beforeMm3, double afterMm3, double absoluteToleranceMm3, double relativeTolerance)
    {
        if (!double.IsFinite(beforeMm3) || !double.IsFinite(afterMm3)) return false;
        if (!double.IsFinite(absoluteToleranceMm3) || !double.IsFinite(relativeTolerance)) return false;
        if (beforeMm3 < 0 || afterMm3 < 0 || absoluteToleranceMm3 < 0 || relativeTolerance < 0) return false;
        double difference = Math.Abs(afterMm3 - beforeMm3);
        // Either tolerance suffices; e.g. before 1,000,000 mm³ with relative .001 allows a 1,000
        // mm³ change even when the absolute tolerance is 1.
        return difference <= absoluteToleranceMm3 || difference <= beforeMm3 * relativeTolerance;
    }

    /// <summary>
    /// Exact, case-sensitive match against three category names.
    /// </summary>
    public static bool IsSupportedOriginalCategory(string builtInCategoryName) =>
        builtInCategoryName == "OST_Walls" ||
        builtInCategoryName == "OST_Floors" ||
        builtInCategoryName == "OST_Ceilings";

    public static bool IsValidGapMm(double gapMm) => double.IsFinite(gapMm) && gapMm >= 0 && gapMm <= 9.144e6;

    public static bool VolumeAcceptable(double beforeMm3, double afterMm3, bool expectsMaterialLoss, double absoluteToleranceMm3, double relativeTolerance)
    {
        if (!expectsMaterialLoss) return VolumeConserved(beforeMm3, afterMm3, absoluteToleranceMm3, relativeTolerance);
        if (!double.IsFinite(beforeMm3) || !double.IsFinite(afterMm3) || beforeMm3 < 0 || afterMm3 < 0) return false;
        // With loss expected any decrease passes; only growth beyond the absolute tolerance fails.
        return afterMm3 <= beforeMm3 + absoluteToleranceMm3;
    }

    /// <summary>Choose explicit picked part(s); host-level divide adds other leaf parts.</summary>
    public static long[] DivisionTargetIds(long pickedId,long[] hostLeafIds,bool divideAllHostParts)
    {
        // The picked id always comes first; other leaf ids follow in input order without repeats.
        if(!divideAllHostParts||hostLeafIds==null||hostLeafIds.Length==0)return new[]{pickedId};
        var ids=new System.Collections.Generic.List<long>{pickedId};
        foreach(var id in hostLeafIds)if(id!=pickedId&&!ids.Contains(id))ids.Add(id);
        return ids.ToArray();
    }
}
