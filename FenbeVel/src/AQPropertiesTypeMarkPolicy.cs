using System;
using System.Collections.Generic;

namespace FenbeVel
{
    // Pure type-mark number policy: no Revit objects, no document state. It owns
    // every decision about WHETHER a number is kept or recycled; the command
    // layer gathers the facts (cached maps, neighbour values, binding state) and
    // applies the outcome.
    public static class AQPropertiesTypeMarkPolicy
    {
        // Smallest integer at or above 1 that is not in the set; claims it.
        public static int NextFreeNumber(HashSet<int> used)
        {
            // Starts at 1, so 0 and negatives in the set never affect the result. Mutates the set
            // passed in.
            int next = 1;
            while (used.Contains(next)) next++;
            used.Add(next);
            return next;
        }

        // A selected occurrence still carrying a number that another occurrence
        // has already claimed is a duplicate that became stale -- this happens
        // when two non-single-mark types share a name, or after "select the
        // whole type" leaves a partial set behind. Recycling the number would
        // merge the two types in Revit (a Type Mark found in this type's name
        // map resolves to that other type instead of creating a new one), so the
        // duplicate is cleared. Clearing, rather than recycling, is safe because
        // the Selected pass always revisits the owner of the number in the same
        // run and re-stamps it from its cache. A protected type is never
        // cleared: its name must not be touched at all.
        public static bool ShouldClearUnusedDuplicate(
            bool sameOwner,
            bool protectedType,
            string claimedMark,
            string candidateMark)
        {
            // An empty claimed mark never clears, so two blank marks are not treated as
            // duplicates.
            return !sameOwner
                && !protectedType
                && !string.IsNullOrEmpty(claimedMark)
                && string.Equals(claimedMark, candidateMark, StringComparison.OrdinalIgnoreCase);
        }

        // When renumbering a selection the targeted type is what the user asked
        // for: if its name is held by a type with no instances, that leftover
        // type is stolen. A holder that has instances is never touched.
        public static bool MayEvictNameHolder(bool holderHasInstances)
        {
            return !holderHasInstances;
        }

        // Only Type Mark receives the allocation prefix, and only while the
        // automatic Type Mark is on; turning it off hands its number back.
        public static bool IsAllocationPrefix(bool autoTypeMark, string parameterName)
        {
            // The name must be exactly "Type Mark" in any case; the "typemark" spelling accepted
            // by IsTypeMarkToken does not count here.
            return autoTypeMark
                && string.Equals(parameterName, "Type Mark", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The Type Mark a selected member would be given WITHOUT touching the
        /// document: no prefix means no mark at all; an existing number that
        /// KeepExisting approves is kept as is; otherwise the prefix followed by
        /// the lowest number not yet in <paramref name="used"/>.
        /// </summary>
        /// <param name="current">the occurrence's stored Type Mark</param>
        /// <param name="prefix">"A4/SEC/" style; empty when there is no sheet</param>
        /// <param name="occupiedOutside">the current number is parked on an
        /// instance OUTSIDE the selection, so it belongs to someone else</param>
        /// <param name="used">numbers already claimed. Only read: the allocation
        /// claims into a copy, so a preview never consumes a number.</param>
        public static string ProspectiveMark(string current, string prefix, bool occupiedOutside,
            HashSet<int> used)
        {
            if (string.IsNullOrEmpty(prefix)) return "";
            // Claimed and name-held facts are passed as false because a preview has no per-run
            // state to consult.
            if (KeepExisting(current, prefix, false, false, occupiedOutside, false))
                return current ?? "";
            // Formatted with at least two digits: 3 becomes "03", while 100 stays "100".
            return prefix + NextFreeNumber(new HashSet<int>(used ?? new HashSet<int>())).ToString("00");
        }

        // KeepExisting decides whether one occurrence's existing Type Mark may
        // be KEPT as is. Pure policy, no document state: every input is a fact
        // the command layer gathered either per-occurrence or per-type, so the
        // caller is responsible for passing the per-type answer (claimed,
        // occupiedOutsideSelection, nameHeldByPlacedType) for every member of
        // the same (sheet, sectional type) group.
        //
        // nameHeldByPlacedType: a type in this rule already holds the exact name
        // this instance carries, yet the instance never adopted that name (the
        // last reconcile was skipped -- e.g. held by a type still being
        // claimed). Keeping the number would only repeat the same skip forever,
        // so the instance is reallocated instead.
        public static bool KeepExisting(string current, string prefix, bool forceNew, bool claimed,
            bool occupiedOutsideSelection, bool nameHeldByPlacedType)
        {
            if (forceNew || string.IsNullOrEmpty(current) || string.IsNullOrEmpty(prefix)) return false;
            // Only a mark made of the prefix followed by a number is kept. A
            // number claimed earlier in this run, or one parked on an occurrence
            // outside the selection, is reallocated instead -- two sectional
            // types never share one number.
            if (!current.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            int number;
            // Anything after the prefix that is not an integer, such as "A4/SEC/x", forces a
            // reallocation.
            if (!int.TryParse(current.Substring(prefix.Length), out number)) return false;
            return !claimed && !occupiedOutsideSelection && !nameHeldByPlacedType;
        }
    }
}
