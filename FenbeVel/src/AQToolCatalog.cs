/*
 * Maps each tool that has its own permission between three names: the ribbon button id, the full
 * name of the command class the button runs, and the label shown to users. A fixed array holds the
 * entries, and two dictionaries are built from it when the class is first used, one keyed by id
 * and one by command class, both with ordinal, case-sensitive comparison. The two lookups return
 * null for a null or unknown key instead of throwing, so callers must check for null. Adding a
 * tool means adding one array line whose id and command class are not used by any other entry,
 * since a repeated key makes the static setup throw and leaves the whole class unusable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenbeVel
{
    /// <summary>Một công cụ có quyền riêng: id = tên nút ribbon, lớp lệnh mà nút chạy, tên hiển thị.</summary>
    public sealed class AQToolInfo
    {
        /// <summary>
        /// Stores the three strings as given, with no checks; a null id or command class only fails
        /// later, when the dictionaries are built from the array and a null key throws.
        /// </summary>
        public AQToolInfo(string id, string commandClass, string displayName)
        {
            // Id, CommandClass and DisplayName have getters only, so an entry cannot change after
            // construction and the dictionaries built from it stay consistent.
            Id = id;
            CommandClass = commandClass;
            DisplayName = displayName;
        }

        /// <summary>
        /// Must equal the ribbon button's name exactly, spaces and case included, as in "DisAllow
        /// Wall Join", because ById compares ordinally.
        /// </summary>
        public string Id { get; }
        /// <summary>
        /// The namespace-qualified type name, such as "FenbeVel.AQProSheetCommand"; ByCommandClass
        /// matches it as plain text and does not check that such a type exists.
        /// </summary>
        public string CommandClass { get; }
        /// <summary>
        /// Used only for display and is no dictionary key, so two entries may share a label without
        /// breaking anything.
        /// </summary>
        public string DisplayName { get; }
    }

    /// <summary>
    /// Danh mục công cụ theo các nút trong AQRibbonApp.CreateRibbon. Nút Tài khoản và Tự kiểm tra
    /// không có quyền riêng nên không nằm ở đây.
    /// </summary>
    public static class AQToolCatalog
    {
        /// <summary>
        /// Static field initializers run in textual order, so this array must stay declared above
        /// the two dictionaries; moved below them, it would still be null when ToDictionary runs,
        /// and that call would throw.
        /// </summary>
        private static readonly AQToolInfo[] _tools =
        {
            new AQToolInfo("PurgeView", "FenbeVel.PureViewCmd", "Purge View"),
            new AQToolInfo("ViewCropOverride", "FenbeVel.OverrideCropViewCmd", "View Crop Override"),
            new AQToolInfo("QuickCropView", "FenbeVel.QuickCropViewCmd", "Quick Crop View"),
            new AQToolInfo("ToggleVisibilityImport", "FenbeVel.ImportLinkVisibilityCmd", "Import Link Visibility"),
            new AQToolInfo("HiddenAllRevitLink", "FenbeVel.HiddenAllRevitLinkCmd", "Hidden All Revit Link"),
            new AQToolInfo("UnHiddenAllRevitLink", "FenbeVel.UnHiddenAllRevitLinkCmd", "UnHidden All Revit Link"),
            new AQToolInfo("VisibilityWallsOpening", "FenbeVel.VisibilityWallsOpeningCmd", "Wall Opening Visibility"),
            new AQToolInfo("CopyFilterView", "FenbeVel.CopyViewFilterCmd", "Copy Filter Views"),
            new AQToolInfo("RevisionCloudManager", "FenbeVel.RevisionCloudCmd", "Revision Cloud Manager"),
            new AQToolInfo("ViewportSync", "FenbeVel.ViewportSyncCommand", "Viewport Sync"),
            new AQToolInfo("PresentationStyler", "FenbeVel.PresentationStylerCmd", "Presentation Styler"),
            new AQToolInfo("AttachedHost", "FenbeVel.LegendAttachedHost", "Attached Host"),
            new AQToolInfo("LegendSync", "FenbeVel.LegendSyncCmd", "Sync Legend"),
            new AQToolInfo("HatchSync", "FenbeVel.HatchSyncCmd", "Hatch Sync"),
            new AQToolInfo("DisAllow Wall Join", "FenbeVel.DisAllowWallJoinCmd", "Dis/Allow Wall Join"),
            new AQToolInfo("SmartJoin", "FenbeVel.SmartJoinCommand", "Smart Join Manager"),
            new AQToolInfo("SupperSmartArray", "FenbeVel.SupperSmartArrayCmd", "Supper Smart Array"),
            new AQToolInfo("VoidTools", "FenbeVel.VoidToolsCommand", "Void Tools"),
            new AQToolInfo("CutGementry", "FenbeVel.CutGementryCommand", "Cut Gementry"),
            new AQToolInfo("WallPartTools", "FenbeVel.WallPartToolsCommand", "Wall Part Tools"),
            new AQToolInfo("PipeDirection", "FenbeVel.PipeDirectionCommand", "Pipe Direction"),
            new AQToolInfo("SweepTools", "FenbeVel.SweepToolsCommand", "Sweep Tools"),
            new AQToolInfo("GeneralModelTools", "FenbeVel.GeneralModelToolsCommand", "General Model Tools"),
            new AQToolInfo("WallToolsVertical", "FenbeVel.WallToolsVerticalCommand", "Wall Tools Vertical"),
            new AQToolInfo("WallProfileCut", "FenbeVel.WallProfileCutCommand", "Wall Cut Link File"),
            new AQToolInfo("ChangeBubble", "FenbeVel.ChangeBubbleGirdCmd", "Grid Ends"),
            new AQToolInfo("AutoDimGrid", "FenbeVel.DimensionGridCmd", "Auto Dim Grid"),
            new AQToolInfo("ReverseDim", "FenbeVel.ReverseDimCommand", "Reverse Dim"),
            new AQToolInfo("QuickDimLine", "FenbeVel.QuickDimLineCommand", "Quick Dim Line"),
            new AQToolInfo("SplineToArc", "FenbeVel.SplineToArcCommand", "Spline To Arc"),
            new AQToolInfo("ParameterWaveform", "FenbeVel.ParameterWaveformCmd", "Parameter Waveform"),
            new AQToolInfo("SharedParameterManager", "FenbeVel.ShareParameterCmd", "Shared Parameters"),
            new AQToolInfo("SPCopyFile", "FenbeVel.SPCopyFileCmd", "SP Copy File"),
            new AQToolInfo("CoordinateChanged", "FenbeVel.CoordinateMoveCmd", "Coord Change"),
            new AQToolInfo("CoordinateReport", "FenbeVel.CoordinateReportCmd", "Coord Report"),
            new AQToolInfo("CoordinateAddParamter", "FenbeVel.CoordSharedParamCmd", "Coord Param"),
            new AQToolInfo("FamilyFormulaManager", "FenbeVel.FamilyFomulaCmd", "Family Formula"),
            new AQToolInfo("ReplaceParameter", "FenbeVel.ReplaceParameterCmd", "Replace Parameter"),
            new AQToolInfo("QSTotalVolume", "FenbeVel.QSTotalVolumeCmd", "Total Volume"),
            new AQToolInfo("ImportManager", "FenbeVel.ImportManagerCommand", "Import Manager"),
            new AQToolInfo("AQProSheet", "FenbeVel.AQProSheetCommand", "AQ ProSheet"),
            new AQToolInfo("AQPropertiesButton", "FenbeVel.AQPropertiesCmd", "AQ Properties"),
            new AQToolInfo("QuickSelectionButton", "FenbeVel.QuickSelectionCmd", "Quick Selection"),
            new AQToolInfo("FaceName", "FenbeVel.MaterialFaceCmd", "Pick Face"),
            new AQToolInfo("MaterialChange", "FenbeVel.MaterialChangeCommand", "Material Change"),
            new AQToolInfo("MatchMaterial", "FenbeVel.MatchMaterialCommand", "Match Material"),
            new AQToolInfo("PaintALL", "FenbeVel.PaintALLCommand", "Paint ALL"),
            new AQToolInfo("RGBMaterial", "FenbeVel.RGBMaterialCommand", "RGB Material"),
            new AQToolInfo("KeepLevel", "FenbeVel.KeepLevelCommand", "Keep Level"),
            new AQToolInfo("WallHostSync", "FenbeVel.WallHostSyncCommand", "Wall Host Sync"),
            new AQToolInfo("LoBanAdvisor", "FenbeVel.LoBanAdvisorCommand", "Lỗ Ban Advisor"),
            new AQToolInfo("ToposolidPro", "FenbeVel.ToposolidProCommand", "Toposolid Pro"),
            new AQToolInfo("SlabEdge", "FenbeVel.SlabEdgeCommand", "Slab Edge"),
            new AQToolInfo("RoofFascia", "FenbeVel.RoofFasciaCommand", "Roof Fascia"),
            new AQToolInfo("WaveLouver", "FenbeVel.WaveLouverCommand", "Wave Louver"),
            new AQToolInfo("WaveTile", "FenbeVel.WaveTileCommand", "Wave Tile"),
            new AQToolInfo("RoofTile", "FenbeVel.RoofTileCommand", "Roof Tile"),
            new AQToolInfo("TerrainForm", "FenbeVel.TerrainFormCommand", "Terrain Form"),
            new AQToolInfo("SiteMap", "FenbeVel.SiteMapCommand", "Site Map"),
            new AQToolInfo("EarthKmz", "FenbeVel.EarthKmzCommand", "Earth KMZ"),
            new AQToolInfo("ProjectToSurface", "FenbeVel.ProjectToSurfaceCmd", "Project to Surface"),
            new AQToolInfo("WaveCurtainPanel", "FenbeVel.WaveCurtainPanelCommand", "Wave Curtain Panel"),
            new AQToolInfo("BeamCeilingGap", "FenbeVel.BeamCeilingGapCommand", "Beam Ceiling Gap"),
            new AQToolInfo("BeamElevation", "FenbeVel.BeamElevationCommand", "Beam Elevation"),
            new AQToolInfo("RoofTruss", "FenbeVel.RoofTrussCommand", "Roof Truss Generator"),
            new AQToolInfo("WallFrame", "FenbeVel.WallFrameCommand", "Wall Frame"),
            new AQToolInfo("AutoStructure", "FenbeVel.AutoStructureCommand", "Auto Structure"),
        };

        /// <summary>
        /// Throws on first use of the class if two entries share an id. Example: ById("AQProSheet")
        /// returns the AQ ProSheet entry, while ById("aqprosheet") returns null because the
        /// comparison is case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, AQToolInfo> _byId = _tools.ToDictionary(t => t.Id, StringComparer.Ordinal);
        /// <summary>
        /// Built from the same array, so it holds the same entries as the id dictionary; a command
        /// class listed twice makes ToDictionary throw during static setup, even when the two ids
        /// differ.
        /// </summary>
        private static readonly Dictionary<string, AQToolInfo> _byClass = _tools.ToDictionary(t => t.CommandClass, StringComparer.Ordinal);

        /// <summary>null nếu id không có trong danh mục.</summary>
        public static AQToolInfo ById(string id) =>
            id != null && _byId.TryGetValue(id, out AQToolInfo tool) ? tool : null;

        /// <summary>Tra theo tên đầy đủ của lớp lệnh; null nếu không có.</summary>
        public static AQToolInfo ByCommandClass(string fullName) =>
            fullName != null && _byClass.TryGetValue(fullName, out AQToolInfo tool) ? tool : null;
    }
}
