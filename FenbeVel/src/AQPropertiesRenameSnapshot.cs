/*
 * Plain data classes that carry an analysis request and its result, with no behavior of their own.
 * A request holds element ids, an expected document creation GUID and rule snapshots. The result
 * holds counts, messages and one entry per type, and each entry holds parameter and layer
 * snapshots. Every string and list property starts non-null, so readers need no null checks unless
 * a caller assigns null.
 */
using System;
using System.Collections.Generic;

namespace FenbeVel
{
    public sealed class AQPropertiesRuleSnapshot
    {
        public string CategoryName { get; set; } = "";
        /// <summary>
        /// Defaults to true, so a rule built without setting this flag starts in auto mode.
        /// </summary>
        public bool AutoMode { get; set; } = true;
        public string Originator { get; set; } = "OBRINIX";
        public string CategoryCode { get; set; } = "";
        public string Tokens { get; set; } = "";
        /// <summary>
        /// A hyphen is the default separator when none is supplied.
        /// </summary>
        public string Separator { get; set; } = "-";
        public string NameSuffix { get; set; } = "";
    }

    public sealed class AQPropertiesAnalyzeRequest
    {
        public string ExpectedDocumentCreationGuid { get; set; } = "";
        /// <summary>
        /// Ids travel as raw long values, not as element objects.
        /// </summary>
        public List<long> ElementIds { get; set; } = new List<long>();
        public List<AQPropertiesRuleSnapshot> Rules { get; set; } = new List<AQPropertiesRuleSnapshot>();
    }

    public sealed class AQPropertiesParameterSnapshot
    {
        public bool IsTypeParameter { get; set; }
        public bool IsReadOnly { get; set; }
        public string Name { get; set; } = "";
        public string StorageType { get; set; } = "";
        public string Value { get; set; } = "";
    }

    public sealed class AQPropertiesLayerSnapshot
    {
        public int Index { get; set; }
        public long MaterialIdValue { get; set; }
        public string MaterialName { get; set; } = "";
        public string MaterialMark { get; set; } = "";
        public double ThicknessMm { get; set; }
        public int TypesUsingMaterial { get; set; }
    }

    public sealed class AQPropertiesAnalyzeResult
    {
        /// <summary>
        /// Free text that stays empty unless the code filling the result sets it.
        /// </summary>
        public string TransactionOutcome { get; set; } = "";
        public bool Success { get; set; }
        public string Summary { get; set; } = "";
        /// <summary>
        /// Requested, Skipped, Succeeded and Failed are independent counters; nothing here keeps
        /// them consistent with one another or with Types.
        /// </summary>
        public int Requested { get; set; }
        public int Skipped { get; set; }
        public int Succeeded { get; set; }
        public int Failed { get; set; }
        public int UniqueTypes { get; set; }
        public List<AQPropertiesTypeAnalyzeResult> Types { get; set; } = new List<AQPropertiesTypeAnalyzeResult>();
        public List<string> Errors { get; set; } = new List<string>();
        public List<string> Warnings { get; set; } = new List<string>();
    }

    public sealed class AQPropertiesTypeAnalyzeResult
    {
        public long TypeIdValue { get; set; }
        public long RepresentativeIdValue { get; set; }
        public int InstanceCount { get; set; }
        public string CategoryName { get; set; } = "";
        public string CurrentName { get; set; } = "";
        public string ProspectiveName { get; set; } = "";
        public string CurrentTypeMark { get; set; } = "";
        public string ProspectiveTypeMark { get; set; } = "";
        public string NameHolder { get; set; } = "";
        public string DoorKind { get; set; } = "";
        public string DoorNumber { get; set; } = "";
        public bool IsFamilySymbol { get; set; }
        public bool RuleActive { get; set; }
        public bool TypeMarkDuplicated { get; set; }
        public long NameHolderTypeIdValue { get; set; }
        public List<AQPropertiesParameterSnapshot> Parameters { get; set; } = new List<AQPropertiesParameterSnapshot>();
        public List<AQPropertiesLayerSnapshot> Layers { get; set; } = new List<AQPropertiesLayerSnapshot>();
        public List<string> Warnings { get; set; } = new List<string>();
        /// <summary>
        /// Starts as "Skipped", so an entry whose status is never updated still reports as skipped.
        /// </summary>
        public string Status { get; set; } = "Skipped";
    }
}
