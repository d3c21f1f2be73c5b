/*
 * Plans parameter writes and checks their results. Group drops changes smaller than NoOpMm and
 * turns each per-instance change into its own group. It buckets type-parameter changes by type id,
 * then by element. In duplicate-type mode, elements of one type that ask for the same set of
 * name/value pairs share a group, found by a text signature. Otherwise each type becomes one group
 * whose values merge every element's targets, with HasConflict raised when they disagree. After a
 * write, AQLoBanWriteVerifier checks that the value read back is close enough to the target.
 */
using System;
using System.Collections.Generic;

namespace FenbeVel
{
    /// <summary>
    /// One proposed change: the element, its type, the current and target values in millimetres,
    /// and whether the parameter lives on the type or on the instance.
    /// </summary>
    public sealed class AQLoBanApplyItem
    {
        public long ElementIdValue { get; set; }
        public long TypeIdValue { get; set; }
        public bool IsTypeParameter { get; set; }
        public double CurrentMm { get; set; }
        public double TargetMm { get; set; }
        public string ParameterName { get; set; }
    }

    public sealed class AQLoBanApplyValue
    {
        public double TargetMm { get; set; }
        public string ParameterName { get; set; }
    }

    /// <summary>
    /// One unit of work built by Group: one or more parameter values for one type and the elements
    /// that ask for them. TargetMm and ParameterName read the first entry of Values, and give 0 and
    /// "" when it is empty. Only the non-duplicate type branch sets HasConflict.
    /// </summary>
    public sealed class AQLoBanApplyGroup
    {
        public long TypeIdValue { get; set; }
        public bool DuplicateType { get; set; }
        public bool IsTypeParameter { get; set; }
        public bool HasConflict { get; set; }
        public double TargetMm => Values.Count > 0 ? Values[0].TargetMm : 0;
        public string ParameterName => Values.Count > 0 ? Values[0].ParameterName : "";
        public List<AQLoBanApplyValue> Values { get; set; } = new List<AQLoBanApplyValue>();
        public List<long> ElementIdValues { get; set; } = new List<long>();
    }

    public static class AQLoBanApplyPlanner
    {
        /// <summary>
        /// Used twice: as the smallest change worth writing, and as the smallest gap between two
        /// targets for the same parameter of one type that counts as a conflict.
        /// </summary>
        public const double NoOpMm = 0.5;

        public static List<AQLoBanApplyGroup> Group(List<AQLoBanApplyItem> items, bool duplicateType)
        {
            var groups = new List<AQLoBanApplyGroup>();
            if (items == null) return groups;

            var typeItems = new Dictionary<long, List<AQLoBanApplyItem>>();
            foreach (var item in items)
            {
                // Null items and near no-op changes are dropped, e.g. current 1000 and target
                // 1000.3 differ by 0.3 < 0.5. A change of exactly 0.5 is kept.
                if (item == null || Math.Abs(item.TargetMm - item.CurrentMm) < NoOpMm) continue;

                // Instance parameters need no merging, so each surviving item gets a group of its
                // own with one value and one element.
                if (!item.IsTypeParameter)
                {
                    groups.Add(new AQLoBanApplyGroup
                    {
                        TypeIdValue = item.TypeIdValue,
                        DuplicateType = false,
                        IsTypeParameter = false,
                        Values = new List<AQLoBanApplyValue> { new AQLoBanApplyValue { TargetMm = item.TargetMm, ParameterName = item.ParameterName } },
                        ElementIdValues = new List<long> { item.ElementIdValue }
                    });
                    continue;
                }

                if (!typeItems.TryGetValue(item.TypeIdValue, out var list))
                {
                    list = new List<AQLoBanApplyItem>();
                    typeItems[item.TypeIdValue] = list;
                }
                list.Add(item);
            }

            foreach (var typeGroup in typeItems)
            {
                // Regroups this type's items per element, so that in duplicate-type mode all
                // parameter changes of one element form one composite.
                var byElement = new Dictionary<long, List<AQLoBanApplyItem>>();
                foreach (var item in typeGroup.Value)
                {
                    if (!byElement.TryGetValue(item.ElementIdValue, out var list))
                    {
                        list = new List<AQLoBanApplyItem>();
                        byElement[item.ElementIdValue] = list;
                    }
                    list.Add(item);
                }

                // Elements with identical sorted name/value sets land in the same group. For
                // example, two doors asking for Height=2100|Width=900 share a group, while a third
                // asking for Width=1000 gets its own group with the same TypeIdValue.
                if (duplicateType)
                {
                    var signatures = new Dictionary<string, AQLoBanApplyGroup>(StringComparer.Ordinal);
                    foreach (var elementGroup in byElement)
                    {
                        var values = CompositeValues(elementGroup.Value);
                        string signature = Signature(values);
                        if (!signatures.TryGetValue(signature, out var group))
                        {
                            group = new AQLoBanApplyGroup
                            {
                                TypeIdValue = typeGroup.Key,
                                DuplicateType = true,
                                IsTypeParameter = true,
                                Values = values
                            };
                            signatures[signature] = group;
                            groups.Add(group);
                        }
                        group.ElementIdValues.Add(elementGroup.Key);
                    }
                }
                else
                {
                    var typeGroupResult = new AQLoBanApplyGroup
                    {
                        TypeIdValue = typeGroup.Key,
                        DuplicateType = false,
                        IsTypeParameter = true
                    };
                    var targets = new Dictionary<string, double>(StringComparer.Ordinal);
                    foreach (var item in typeGroup.Value)
                    {
                        string name = item.ParameterName ?? "";
                        // The first target seen for a name is kept if a later one differs by 0.5
                        // mm or more, and HasConflict is set. A later target within 0.5 mm
                        // replaces the stored one. For example, targets 2100 then 2100.4 store
                        // 2100.4, while 2100 then 2101 keep 2100 and flag a conflict.
                        if (targets.TryGetValue(name, out var existing) && Math.Abs(existing - item.TargetMm) >= NoOpMm)
                            typeGroupResult.HasConflict = true;
                        else
                            targets[name] = item.TargetMm;

                        // Elements appear once even when they contribute several parameter names.
                        if (!typeGroupResult.ElementIdValues.Contains(item.ElementIdValue))
                            typeGroupResult.ElementIdValues.Add(item.ElementIdValue);
                    }
                    foreach (var target in targets)
                        typeGroupResult.Values.Add(new AQLoBanApplyValue { ParameterName = target.Key, TargetMm = target.Value });
                    groups.Add(typeGroupResult);
                }
            }

            return groups;
        }

        /// <summary>
        /// The SortedDictionary with ordinal order makes the value list, and so the signature,
        /// independent of the order in which items arrived. If one element repeats a parameter
        /// name, its last item wins.
        /// </summary>
        private static List<AQLoBanApplyValue> CompositeValues(List<AQLoBanApplyItem> items)
        {
            var sorted = new SortedDictionary<string, double>(StringComparer.Ordinal);
            foreach (var item in items)
                sorted[item.ParameterName ?? ""] = item.TargetMm;

            var values = new List<AQLoBanApplyValue>();
            foreach (var pair in sorted)
                values.Add(new AQLoBanApplyValue { ParameterName = pair.Key, TargetMm = pair.Value });
            return values;
        }

        /// <summary>
        /// Joins the sorted pairs as name=value with "|". G12 formatting keeps the value exact
        /// enough to tell apart targets that differ by fractions of a millimetre, e.g.
        /// "Height=2100|Width=900.5".
        /// </summary>
        private static string Signature(List<AQLoBanApplyValue> values)
        {
            var parts = new List<string>();
            foreach (var value in values)
                parts.Add(value.ParameterName + "=" + value.TargetMm.ToString("G12"));
            return string.Join("|", parts);
        }
    }

    public static class AQLoBanWriteVerifier
    {
        public const double ReadBackToleranceMm = 0.6;
        /// <summary>
        /// Passes only when the setter reported success and the read-back value lies within 0.6 mm
        /// of the target. For example, target 2400 with read-back 2400.5 is accepted, while 2400.7
        /// or a failed set is rejected.
        /// </summary>
        public static bool IsAccepted(bool setAccepted, double targetMm, double readBackMm)
        {
            return setAccepted && Math.Abs(readBackMm - targetMm) <= ReadBackToleranceMm;
        }
    }
}
