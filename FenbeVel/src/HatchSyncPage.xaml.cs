/*
 * Row view-models that back the HatchSync grids, the type-filter category and type lists, and the
 * filter-management list. Each row holds Revit element ids plus display strings, and raises
 * PropertyChanged so that WPF bindings refresh. A row's Status string drives its StatusBucket,
 * StatusGlyph and StatusDetail through switch expressions, so the Status setter notifies all of
 * them at once. An unrecognised status gives an empty bucket, and its detail falls back to the raw
 * status text. The category and type rows expose callbacks that the owning page assigns, so that
 * checkbox and Type Mark edits reach it as they happen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WF = System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DB = Autodesk.Revit.DB;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace FenbeVel
{
    /// <summary>
    /// One grid row pairing a filter with a source Filled Region, together with the colors and
    /// pattern read from the target FilledRegionType and the views the filter is applied to.
    /// </summary>
    public class HatchSyncRow : System.ComponentModel.INotifyPropertyChanged, IStatusBucket
    {
        /// <summary>
        /// "Ready" has no case in StatusBucket, so a new row has an empty bucket, and its
        /// StatusDetail shows "Ready" until a real status is assigned.
        /// </summary>
        private string _status = "Ready";
        private bool   _isSelected;

        public ElementId FilterId       { get; set; }
        public string    FilterUniqueId { get; set; }
        public string    FilterName     { get; set; }
        public ElementId FillRegionId   { get; set; }
        public string    FillRegionName { get; set; }
        /// <summary>The raw value currently stored in the hatch link parameter.</summary>
        public string    LinkedFilterRef{ get; set; }
        /// <summary>Surface (foreground) color from the target FilledRegionType. Null = no color.</summary>
        public global::Autodesk.Revit.DB.Color RevitSurfaceColor  { get; set; }
        /// <summary>Background color from the target FilledRegionType. Null = no color.</summary>
        public global::Autodesk.Revit.DB.Color RevitBackgroundColor { get; set; }
        /// <summary>Foreground pattern element id from the target FilledRegionType.</summary>
        public ElementId PatternId   { get; set; }
        public string    PatternName { get; set; }
        /// <summary>Where the pattern was resolved from.</summary>
        public string    PatternSource { get; set; }
        /// <summary>The target pattern slot to fill ("Foreground" or "Background").</summary>
        public string    TargetSlot { get; set; }
        /// <summary>Pattern shown in the Foreground column.</summary>
        public string ForegroundPatternName { get; set; }
        /// <summary>Pattern shown in the Background column.</summary>
        public string BackgroundPatternName { get; set; }
        /// <summary>Angle summary for the written pattern slot.</summary>
        public string ForegroundPatternAngles { get; set; }
        /// <summary>Display list of views where this filter is applied.</summary>
        public string AppliedViewsDisplay { get; set; }
        /// <summary>Number of views the filter is applied to.</summary>
        public int AppliedViewCount { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add ids without a null check. AppliedViewCount
        /// is a separate auto-property and is not computed from this list.
        /// </summary>
        public System.Collections.Generic.List<ElementId> AppliedViewIds { get; set; } = new();
        public string          LinkDisplay      { get; set; }

        /// <summary>
        /// Builds a new opaque brush from the Revit RGB bytes on every read. A null or invalid
        /// color gives Transparent, so the preview swatch shows as empty rather than black.
        /// </summary>
        public Brush PreviewBrush =>
            RevitSurfaceColor != null && RevitSurfaceColor.IsValid
                ? new SolidColorBrush(Color.FromRgb(RevitSurfaceColor.Red, RevitSurfaceColor.Green, RevitSurfaceColor.Blue))
                : Brushes.Transparent;

        public Brush PreviewBackgroundBrush =>
            RevitBackgroundColor != null && RevitBackgroundColor.IsValid
                ? new SolidColorBrush(Color.FromRgb(RevitBackgroundColor.Red, RevitBackgroundColor.Green, RevitBackgroundColor.Blue))
                : Brushes.Transparent;

        public string Status
        {
            get => _status;
            // The equality guard stops repeat notifications. The four derived status properties
            // are computed from Status and raise nothing of their own, so they must be announced
            // here.
            set { if (_status == value) return; _status = value;
                  OnPropertyChanged(nameof(Status)); OnPropertyChanged(nameof(StatusBucket));
                  OnPropertyChanged(nameof(StatusText));
                  OnPropertyChanged(nameof(StatusGlyph));
                  OnPropertyChanged(nameof(StatusDetail));
            }
        }
        /// <summary>
        /// Both "BrokenLink" and "Broken Link" map to Error, but StatusDetail only matches "Broken
        /// Link", so "BrokenLink" shows its raw text as the detail. "Synced" and "Error" also have
        /// no detail case and echo the status.
        /// </summary>
        public string StatusBucket => Status switch
        {
            "Synced"            => "Ready",
            "Linked + Applied"  => "Ready",
            "No Link"           => "Warning",
            "BrokenLink"        => "Error",
            "Broken Link"       => "Error",
            "No Views"          => "Warning",
            "Unsupported"       => "Warning",
            "Mixed Categories"  => "Warning",
            "Error"             => "Error",
            _                   => ""
        };
        public string StatusText  => Status;
        /// <summary>
        /// The glyph is looked up from the bucket, not from the raw status, so statuses that share
        /// a bucket share a glyph.
        /// </summary>
        public string StatusGlyph => AQStatusHelper.GlyphFor(StatusBucket);
        public string StatusDetail => Status switch
        {
            "Linked + Applied" => "Source Filled Region is linked to a target filter used in at least one view.",
            "No Link" => "Source Filled Region has no HatchSync link parameter value.",
            "Broken Link" => "The saved filter reference no longer resolves to a filter.",
            "No Views" => "The linked filter is not applied to any view.",
            "Unsupported" => "The linked filter category is not supported by HatchSync.",
            "Mixed Categories" => "The linked filter targets both cut and surface categories.",
            _ => Status ?? string.Empty
        };

        /// <summary>
        /// Unlike the Status setter, this raises a notification on every assignment, even when the
        /// value is unchanged.
        /// </summary>
        public bool IsSelected { get => _isSelected; set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Grid row for a target filter, showing which category groups its rules cover and which source
    /// Filled Region, if any, links to it.
    /// </summary>
    public class FilterRow : System.ComponentModel.INotifyPropertyChanged, IStatusBucket
    {
        /// <summary>
        /// Starts as null. A null status matches no case, so the bucket is "" and StatusDetail
        /// becomes string.Empty through the null-coalescing fallback.
        /// </summary>
        private string _status;
        private bool   _isSelected;

        public ElementId FilterId       { get; set; }
        public string    FilterUniqueId { get; set; }
        public string    FilterName     { get; set; }
        /// <summary>True when any applied rule has a floor category</summary>
        public bool      HasFloors      { get; set; }
        /// <summary>True when any applied rule has a wall category</summary>
        public bool      HasWalls       { get; set; }
        /// <summary>True when any applied rule has a ceiling category</summary>
        public bool      HasCeilings    { get; set; }
        /// <summary>Surface color shown in the preview. Null = no color.</summary>
        public global::Autodesk.Revit.DB.Color SurfaceColor { get; set; }
        /// <summary>Foreground pattern associated with this filter.</summary>
        public ElementId PatternId   { get; set; }
        public string    PatternName { get; set; }
        /// <summary>Where the pattern came from.</summary>
        public string    PatternSource { get; set; }
        /// <summary>Display the source Filled Region linked to this filter, when any.</summary>
        public string LinkedSourceDisplay { get; set; }
        public string    Status         { get => _status; set { if(_status==value) return; _status=value;
                                                                  OnPropertyChanged(nameof(Status));
                                                                  OnPropertyChanged(nameof(StatusBucket));
                                                                  OnPropertyChanged(nameof(StatusText));
                                                                  OnPropertyChanged(nameof(StatusGlyph));
                                                                  OnPropertyChanged(nameof(StatusDetail));
                                                               } }
        /// <summary>
        /// "Duplicate Source" counts as an Error because more than one Filled Region claims the
        /// same filter; "No Source" is only a Warning.
        /// </summary>
        public string StatusBucket => Status switch
        {
            "Linked"           => "Ready",
            "No Source"        => "Warning",
            "Duplicate Source"  => "Error",
            _                  => ""
        };
        public string StatusText  => Status;
        public string StatusGlyph => AQStatusHelper.GlyphFor(StatusBucket);
        public string StatusDetail => Status switch
        {
            "Linked" => "This filter already has one source Filled Region.",
            "No Source" => "No source Filled Region is linked to this filter.",
            "Duplicate Source" => "More than one source Filled Region points to this filter.",
            _ => Status ?? string.Empty
        };
        /// <summary>
        /// Same conversion as HatchSyncRow.PreviewBrush: an opaque RGB brush, or Transparent when
        /// the color is null or invalid.
        /// </summary>
        public Brush PreviewBrush =>
            SurfaceColor != null && SurfaceColor.IsValid
                ? new SolidColorBrush(Color.FromRgb(SurfaceColor.Red, SurfaceColor.Green, SurfaceColor.Blue))
                : Brushes.Transparent;
        public bool      IsSelected     { get => _isSelected; set { _isSelected=value; OnPropertyChanged(nameof(IsSelected)); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Grid row for a source Filled Region, showing its raw saved link value and the filter name
    /// that value resolves to.
    /// </summary>
    public class FillRegionRow : System.ComponentModel.INotifyPropertyChanged, IStatusBucket
    {
        private string _status;
        private bool   _isSelected;

        public ElementId FillRegionId       { get; set; }
        public string    DisplayName        { get; set; }
        /// <summary>Raw saved value from the hatch link parameter.</summary>
        public string    LinkedFilterRef    { get; set; }
        /// <summary>Set after cross-referencing against filter list.</summary>
        public string    LinkedFilterDisplay { get; set; }
        public string    Status             { get => _status; set { if(_status==value) return; _status=value;
                                                                   OnPropertyChanged(nameof(Status));
                                                                   OnPropertyChanged(nameof(StatusBucket));
                                                                   OnPropertyChanged(nameof(StatusText));
                                                                   OnPropertyChanged(nameof(StatusGlyph));
                                                                   OnPropertyChanged(nameof(StatusDetail));
                                                                } }
        /// <summary>
        /// Only tests that the saved value is non-empty, so a row whose status is "Broken Link"
        /// still reports IsLinked as true.
        /// </summary>
        public bool      IsLinked           => !string.IsNullOrEmpty(LinkedFilterRef);
        public string StatusBucket => Status switch
        {
            "Linked"            => "Ready",
            "No Link"           => "Warning",
            "Broken Link"       => "Error",
            "Duplicate Target"  => "Error",
            _                   => ""
        };
        public string StatusText  => Status;
        public string StatusGlyph => AQStatusHelper.GlyphFor(StatusBucket);
        public string StatusDetail => Status switch
        {
            "Linked" => "This source Filled Region is linked to a filter.",
            "No Link" => "This source Filled Region has no HatchSync link value.",
            "Broken Link" => "The saved filter reference no longer resolves to a filter.",
            "Duplicate Target" => "Multiple source Filled Regions point to the same target filter.",
            _ => Status ?? string.Empty
        };
        public bool      IsSelected         { get => _isSelected; set { _isSelected=value; OnPropertyChanged(nameof(IsSelected)); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    // ---- Type Filters ----

    public class HatchTypeFilterCategoryRow : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Categories start checked, so every category is included until the user unticks one.
        /// </summary>
        private bool _isChecked = true;
        public ElementId CategoryId { get; set; }
        public string    Name        { get; set; }
        public Action    OnCheckedChanged { get; set; }
        public bool      IsChecked
        {
            get => _isChecked;
            // The callback runs synchronously after the change notification, and only on a real
            // change. For example, setting true on an already checked row returns early and does
            // not trigger the owner.
            set { if (_isChecked == value) return; _isChecked = value; OnPropertyChanged(nameof(IsChecked)); OnCheckedChanged?.Invoke(); }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// One family type offered for type-filter creation. It carries the rule value taken from the
    /// chosen parameter and the filter name that would be created, and it starts selected.
    /// </summary>
    public class HatchTypeFilterRow : System.ComponentModel.INotifyPropertyChanged, IStatusBucket
    {
        private string _typeMark;
        private string _status;
        private bool   _isSelected = true;

        public ElementId TypeId   { get; set; }
        public ElementId CategoryId { get; set; }
        public string    CategoryName { get; set; }
        public string    FamilyName   { get; set; }
        public string    TypeName     { get; set; }
        /// <summary>
        /// After notifying, this passes the row to OnTypeMarkEdited. Assigning the same text again
        /// returns early, so an owner writing back an unchanged value does not trigger a second
        /// callback. Setting TypeMark does not change RuleValue.
        /// </summary>
        public string    TypeMark     { get => _typeMark; set { if (_typeMark==value) return; _typeMark=value; OnPropertyChanged(nameof(TypeMark)); OnTypeMarkEdited?.Invoke(this); } }
        public Action<HatchTypeFilterRow> OnTypeMarkEdited { get; set; }
        public string    RuleValue    { get; set; }
        public string    FilterName   { get; set; }
        public string    Status       { get => _status; set { if (_status==value) return; _status=value;
                                                               OnPropertyChanged(nameof(Status));
                                                               OnPropertyChanged(nameof(StatusBucket));
                                                               OnPropertyChanged(nameof(StatusText));
                                                               OnPropertyChanged(nameof(StatusGlyph));
                                                               OnPropertyChanged(nameof(StatusDetail));
                                                            } }
        /// <summary>
        /// "Will Write Value" is a Warning and not an Error, because a Type Mark is still to be
        /// generated. "Cannot Write Value" and "Duplicate Value" are Errors.
        /// </summary>
        public string StatusBucket => Status switch
        {
            "Ready"             => "Ready",
            "Created"           => "Ready",
            "Value Written"     => "Ready",
            "Filter Exists"     => "Warning",
            "Missing Value"     => "Warning",
            "Will Write Value"  => "Warning",
            "Cannot Write Value"=> "Error",
            "Duplicate Value"   => "Error",
            "Error"             => "Error",
            _                   => ""
        };
        public string StatusText  => Status;
        public string StatusGlyph => AQStatusHelper.GlyphFor(StatusBucket);
        /// <summary>
        /// "Created", "Value Written" and "Error" have no detail case, so they show the status text
        /// itself.
        /// </summary>
        public string StatusDetail => Status switch
        {
            "Ready" => "This type can create a filter.",
            "Filter Exists" => "A filter with this preview name already exists.",
            "Missing Value" => "The selected rule parameter has no value.",
            "Will Write Value" => "HatchSync will write a generated Type Mark before creating the filter.",
            "Duplicate Value" => "More than one type in this category has the same rule value.",
            "Cannot Write Value" => "The Type Mark parameter cannot be written.",
            _ => Status ?? string.Empty
        };
        /// <summary>
        /// A rule value made only of whitespace counts as missing.
        /// </summary>
        public bool      HasRuleValue => !string.IsNullOrWhiteSpace(RuleValue);
        /// <summary>
        /// Only three statuses block creation. For example, RuleValue "AQ_01" with status "Cannot
        /// Write Value" still gives CanCreate true, while the same value with "Filter Exists" gives
        /// false. The Status setter does not notify CanCreate; RefreshComputed does.
        /// </summary>
        public bool      CanCreate    => HasRuleValue && Status != "Filter Exists" && Status != "Created" && Status != "Duplicate Value";
        public bool      IsSelected   { get => _isSelected; set { if (_isSelected==value) return; _isSelected=value; OnPropertyChanged(nameof(IsSelected)); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>Re-raises property change notifications for properties whose backing
        /// values may have changed through direct DB access (e.g. Type Mark propagation).</summary>
        public void RefreshComputed()
        {
            // Values are left unchanged; this only makes bindings re-read them. FilterName,
            // RuleValue and CanCreate have no notifying setters, so this is the only way their
            // bound cells refresh.
            OnPropertyChanged(nameof(FilterName));
            OnPropertyChanged(nameof(Status));
            OnPropertyChanged(nameof(StatusBucket));
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StatusGlyph));
            OnPropertyChanged(nameof(StatusDetail));
            OnPropertyChanged(nameof(RuleValue));
            OnPropertyChanged(nameof(CanCreate));
        }

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }

    // ---- Filter Management ----

    public class FilterManageRow : System.ComponentModel.INotifyPropertyChanged, IStatusBucket
    {
        /// <summary>
        /// Starts as "Not Applied", so a new row shows a Warning until its status is set to
        /// "Applied".
        /// </summary>
        private string _status = "Not Applied";
        private bool   _isSelected;

        public ElementId FilterId         { get; set; }
        public string    FilterUniqueId   { get; set; }
        public string    FilterName       { get; set; }
        public string    TargetCategoriesDisplay { get; set; }
        public bool      HasFloors        { get; set; }
        public bool      HasWalls         { get; set; }
        public bool      HasCeilings      { get; set; }
        public string    Status           { get => _status; set { if (_status==value) return; _status=value;
                                                                  OnPropertyChanged(nameof(Status));
                                                                  OnPropertyChanged(nameof(StatusBucket));
                                                                  OnPropertyChanged(nameof(StatusText));
                                                                  OnPropertyChanged(nameof(StatusGlyph));
                                                                  OnPropertyChanged(nameof(StatusDetail));
                                                               } }
        /// <summary>
        /// Only the exact text "Applied" maps to Ready. Any other value, including null, maps to
        /// Warning.
        /// </summary>
        public string StatusBucket => Status == "Applied" ? "Ready" : "Warning";
        public string StatusText  => Status;
        public string StatusGlyph => AQStatusHelper.GlyphFor(StatusBucket);
        public string StatusDetail => Status == "Applied"
            ? "This filter is applied to the active view."
            : "This filter is not applied to the active view.";
        /// <summary>
        /// This setter is guarded, so re-selecting an already selected row raises no notification.
        /// </summary>
        public bool      IsSelected       { get => _isSelected; set { if (_isSelected==value) return; _isSelected=value; OnPropertyChanged(nameof(IsSelected)); } }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string n = null)
            => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(n));
    }
}
