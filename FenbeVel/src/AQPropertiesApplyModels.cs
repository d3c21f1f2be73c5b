/*
 * Plain data classes that carry one apply request and its result. The request gathers target
 * elements, several lists of changes, an expected document creation GUID and a few flags; the
 * result reports success, a transaction outcome, a written count, an error text and rows of what
 * was read back. Several records pair an expected prior value with the new one, such as
 * ExpectedBeforeMaterialIdValue and MaterialIdValue.
 */
using System.Collections.Generic;

namespace FenbeVel;

public sealed class AQPropertiesApplyTarget
{
    public long ElementIdValue { get; set; }
    public long ExpectedTypeIdValue { get; set; }
}

/// <summary>
/// ExpectedBeforeName has no initializer, so it is null unless set, unlike ParameterName in the
/// family material classes, which starts as an empty string.
/// </summary>
public sealed class AQPropertiesRuleRenameChange
{
    public long ElementIdValue { get; set; }
    public string ExpectedBeforeName { get; set; }
    public AQPropertiesRuleSnapshot Rule { get; set; }
}

public sealed class AQPropertiesFamilyMaterialChange
{
    public long ExpectedTypeIdValue { get; set; }
    public string ParameterName { get; set; } = "";
    public long ExpectedBeforeMaterialIdValue { get; set; }
    public long MaterialIdValue { get; set; }
}

/// <summary>
/// Holds, for a type and parameter, both the material id from before the change and the one read
/// back afterwards.
/// </summary>
public sealed class AQPropertiesFamilyMaterialRow
{
    public long TypeIdValue { get; set; }
    public string ParameterName { get; set; } = "";
    public long BeforeMaterialIdValue { get; set; }
    public long ReadBackMaterialIdValue { get; set; }
}

public sealed class AQPropertiesApplyRequest
{
    /// <summary>
    /// Every list starts empty rather than null, so a request may leave out any kind of change.
    /// </summary>
    public List<AQPropertiesApplyTarget> Targets { get; set; } = new List<AQPropertiesApplyTarget>();
    public List<AQPropertiesParameterChange> Changes { get; set; } = new List<AQPropertiesParameterChange>();
    public List<AQPropertiesMaterialMarkChange> MaterialMarkChanges { get; set; } = new List<AQPropertiesMaterialMarkChange>();
    public List<AQPropertiesLayerChange> LayerChanges { get; set; } = new List<AQPropertiesLayerChange>();
    public List<AQPropertiesTypeMarkChange> TypeMarkChanges { get; set; } = new List<AQPropertiesTypeMarkChange>();
    public List<AQPropertiesRenameChange> RenameChanges { get; set; } = new List<AQPropertiesRenameChange>();
    public List<AQPropertiesRuleRenameChange> RuleRenameChanges { get; set; } = new List<AQPropertiesRuleRenameChange>();
    public List<AQPropertiesFamilyMaterialChange> FamilyMaterialChanges { get; set; } = new List<AQPropertiesFamilyMaterialChange>();
    public string ExpectedDocumentCreationGuid { get; set; } = "";
    /// <summary>
    /// PreviewOnly defaults to true, so a request that never sets it is a preview.
    /// </summary>
    public bool PreviewOnly { get; set; } = true;
    public bool PreserveWritesOnRenameConflict { get; set; }
    public bool RenumberSelectedTypes { get; set; }
}

public sealed class AQPropertiesApplyResult
{
    public bool Success { get; set; }
    /// <summary>
    /// A fresh result reads as unsuccessful, with outcome "None", zero written and an empty error,
    /// until these fields are set.
    /// </summary>
    public string TransactionOutcome { get; set; } = "None";
    public int Written { get; set; }
    public string Error { get; set; } = "";
    public List<AQPropertiesParameterTargetResult> Parameters { get; set; } = new List<AQPropertiesParameterTargetResult>();
    public List<AQPropertiesMaterialRow> Materials { get; set; } = new List<AQPropertiesMaterialRow>();
    public List<AQPropertiesLayerRow> Layers { get; set; } = new List<AQPropertiesLayerRow>();
    public List<AQPropertiesTypeMarkRow> TypeMarks { get; set; } = new List<AQPropertiesTypeMarkRow>();
    /// <summary>
    /// Unlike the other lists here, this one holds bare type id values rather than row objects.
    /// </summary>
    public List<long> ClearedUnusedTypeIds { get; set; } = new List<long>();
    public List<AQPropertiesRenameRow> Types { get; set; } = new List<AQPropertiesRenameRow>();
    public List<AQPropertiesFamilyMaterialRow> FamilyMaterials { get; set; } = new List<AQPropertiesFamilyMaterialRow>();
}
