/*
 * Lets a user compose a file name from an ordered list of naming tokens and shows a live preview
 * of the result. Parameter names are gathered once from the Revit document into a sorted master
 * list, and SearchText filters that list into AvailableParameters. Tokens passed in are copied,
 * and a property change on any token or a change to the token collection re-runs UpdatePreview.
 * The static BuildFileName joins token parts using each emitted token's separator, and
 * ResolveDateToken turns date names into values from one clock reading. Ok and Cancel record
 * Confirmed and then invoke the close action supplied by the owner.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Input;
using Autodesk.Revit.DB;
using FenbeVel.WPF;

namespace FenbeVel;

public class CustomFileNameViewModel : ViewModelBase
{
    string _searchText;
    string _selectedParameter;
    string _fixedText = string.Empty;
    NamingTokenModel _selectedToken;
    /// <summary>
    /// Matches the text UpdatePreview writes when the token list is empty.
    /// </summary>
    string _previewText = "(no tokens)";
    bool _useSameNameSuffix;

    readonly Action _closeAction;
    /// <summary>
    /// Sorted, unfiltered names built once by BuildAvailableParameters; RefreshParamFilter rebuilds
    /// AvailableParameters from this list on each search change.
    /// </summary>
    readonly List<string> _allParamNames = new();

    public ObservableCollection<string> AvailableParameters { get; } = new();
    public ObservableCollection<NamingTokenModel> Tokens { get; } = new();

    public string SearchText
    {
        get => _searchText;
        // SetProperty returns true only when the value really changed, so assigning the same
        // search text again skips the refilter.
        set { if (SetProperty(ref _searchText, value)) RefreshParamFilter(); }
    }
    public string SelectedParameter
    {
        get => _selectedParameter;
        set => SetProperty(ref _selectedParameter, value);
    }
    public string FixedText
    {
        get => _fixedText;
        set => SetProperty(ref _fixedText, value);
    }
    public NamingTokenModel SelectedToken
    {
        get => _selectedToken;
        set => SetProperty(ref _selectedToken, value);
    }
    public string PreviewText
    {
        get => _previewText;
        set => SetProperty(ref _previewText, value);
    }
    public bool UseSameNameSuffix
    {
        get => _useSameNameSuffix;
        set => SetProperty(ref _useSameNameSuffix, value);
    }

    public ICommand AddTokenCommand { get; }
    public ICommand AddFixedTextCommand { get; }
    public ICommand RemoveTokenCommand { get; }
    public ICommand MoveUpCommand { get; }
    public ICommand MoveDownCommand { get; }
    public ICommand MoveTopCommand { get; }
    public ICommand MoveBottomCommand { get; }
    public ICommand RefreshPreviewCommand { get; }
    public ICommand OkCommand { get; }
    public ICommand CancelCommand { get; }

    /// <summary>
    /// Defaults to false, so a window closed by any path other than OkCommand reads as not
    /// confirmed.
    /// </summary>
    public bool Confirmed { get; private set; }

    public CustomFileNameViewModel(Document doc, IEnumerable<NamingTokenModel> existingTokens,
        Action closeAction, bool forCombined = false, bool useSameNameSuffix = false)
    {
        _closeAction = closeAction;
        _useSameNameSuffix = useSameNameSuffix;

        BuildAvailableParameters(doc, forCombined);

        // Each incoming token is copied into a new NamingTokenModel, so edits in this dialog
        // change the copies and not the caller's objects.
        foreach (NamingTokenModel t in existingTokens)
        {
            NamingTokenModel copy = new NamingTokenModel(t.ParameterName,
                t.Prefix, t.Suffix, t.Separator);
            copy.PropertyChanged += (_, __) => UpdatePreview();
            Tokens.Add(copy);
        }
        // Hooked after the copy loop, so the initial Adds raise no preview; the explicit
        // UpdatePreview at the end of the constructor covers them.
        Tokens.CollectionChanged += (_, __) => UpdatePreview();

        AddTokenCommand = new RelayCommand(AddToken,
            () => SelectedParameter != null);
        AddFixedTextCommand = new RelayCommand(AddFixedText,
            () => !string.IsNullOrWhiteSpace(FixedText));
        RemoveTokenCommand = new RelayCommand(RemoveToken,
            () => SelectedToken != null);
        // Move up and move to top are enabled only when the selected token is not first; move down
        // and move to bottom only when it is not last.
        MoveUpCommand = new RelayCommand(MoveUp,
            () => SelectedToken != null && Tokens.IndexOf(SelectedToken) > 0);
        MoveDownCommand = new RelayCommand(MoveDown,
            () => SelectedToken != null && Tokens.IndexOf(SelectedToken) < Tokens.Count - 1);
        MoveTopCommand = new RelayCommand(MoveTop,
            () => SelectedToken != null && Tokens.IndexOf(SelectedToken) > 0);
        MoveBottomCommand = new RelayCommand(MoveBottom,
            () => SelectedToken != null && Tokens.IndexOf(SelectedToken) < Tokens.Count - 1);
        RefreshPreviewCommand = new RelayCommand(UpdatePreview);
        OkCommand = new RelayCommand(Ok);
        CancelCommand = new RelayCommand(Cancel);

        UpdatePreview();
    }

    void BuildAvailableParameters(Document doc, bool forCombined)
    {
        // The case-insensitive set removes duplicates, so a bound parameter whose name differs
        // from a built-in name only by case appears once.
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Sheet mode lists built-in sheet names plus project parameters bound to the Sheets or
        // Views category; combined mode lists project information names instead.
        if (!forCombined)
        {
            seen.Add("Sheet Number");
            seen.Add("Sheet Name");
            seen.Add("Current Revision");
            seen.Add("Current Revision Date");
            seen.Add("Current Revision Description");
            seen.Add("Current Revision Issued By");
            seen.Add("Current Revision Issued To");
            seen.Add("Approved By");
            seen.Add("Checked By");
            seen.Add("Designed By");
            seen.Add("Drawn By");
            seen.Add("Scale");
            seen.Add("Sheet Issue Date");
            seen.Add("File Name");

            try
            {
                // Only bindings with an InternalDefinition key and an ElementBinding value that
                // has categories are considered; an exception during the scan ends it silently and
                // keeps the names already added.
                DefinitionBindingMapIterator it = doc.ParameterBindings.ForwardIterator();
                while (it.MoveNext())
                {
                    if (it.Key is not InternalDefinition def)
                        continue;

                    if (it.Current is not ElementBinding binding || binding.Categories == null)
                        continue;

                    foreach (Category cat in binding.Categories)
                    {
                        // Breaking on the first matching category adds each definition name at
                        // most once.
                        if (cat.BuiltInCategory == BuiltInCategory.OST_Sheets ||
                            cat.BuiltInCategory == BuiltInCategory.OST_Views)
                        {
                            seen.Add(def.Name);
                            break;
                        }
                    }
                }
            }
            catch { }
        }
        else
        {
            // Project parameters
            seen.Add("Project Name");
            seen.Add("Project Number");
            seen.Add("Project Issue Date");
            seen.Add("Project Status");
            seen.Add("Project Address");
            seen.Add("Client Name");
            seen.Add("Organization Name");
            seen.Add("Organization Description");
            seen.Add("Building Name");
            seen.Add("Author");

            if (doc.ProjectInformation != null)
            {
                // Each parameter on the project information element that has a definition
                // contributes its name.
                foreach (Parameter p in doc.ProjectInformation.Parameters)
                {
                    if (p.Definition != null && !seen.Contains(p.Definition.Name))
                        seen.Add(p.Definition.Name);
                }
            }
        }

        // Date tokens — always available
        seen.Add("Day (current)");
        seen.Add("Day (current) - 2 digits");
        seen.Add("Month (current)");
        seen.Add("Month (current) - 2 digits");
        seen.Add("Year (current)");
        seen.Add("Year (current) - 2 digits");
        seen.Add("Hour (current)");
        seen.Add("Hour (current) - 2 digits");
        seen.Add("Minute (current)");
        seen.Add("Minute (current) - 2 digits");
        seen.Add("Second (current)");
        seen.Add("Second (current) - 2 digits");
        seen.Add("YYMMDD (current)");

        // Sorting happens after all names are added, so date tokens are interleaved alphabetically
        // rather than grouped at the end; in sheet mode "Day (current)" sorts just before
        // "Designed By".
        _allParamNames.AddRange(seen.OrderBy(n => n));
        foreach (string n in _allParamNames)
            AvailableParameters.Add(n);
    }

    /// <summary>
    /// A blank or whitespace search shows every name; otherwise names containing the text anywhere,
    /// ignoring case, are kept, so "rev" keeps "Current Revision" and its variants.
    /// </summary>
    void RefreshParamFilter()
    {
        AvailableParameters.Clear();
        IEnumerable<string> filtered = string.IsNullOrWhiteSpace(SearchText)
            ? _allParamNames
            : _allParamNames.Where(n =>
                n.IndexOf(SearchText, StringComparison.OrdinalIgnoreCase) >= 0);
        foreach (string n in filtered)
            AvailableParameters.Add(n);
    }

    void AddToken()
    {
        if (SelectedParameter == null) return;
        // New parameter tokens start with no prefix or suffix and a "-" separator, and become the
        // selection so the move and remove commands act on them at once.
        NamingTokenModel token = new NamingTokenModel(SelectedParameter, "", "", "-");
        token.PropertyChanged += (_, __) => UpdatePreview();
        Tokens.Add(token);
        SelectedToken = token;
        UpdatePreview();
    }

    void AddFixedText()
    {
        if (string.IsNullOrWhiteSpace(FixedText)) return;
        // Fixed text is stored trimmed in Prefix under the placeholder parameter name "[Fixed
        // Text]"; BuildFileName emits Prefix as-is for fixed-text tokens.
        NamingTokenModel token = new NamingTokenModel("[Fixed Text]", FixedText.Trim(), "", "-");
        token.PropertyChanged += (_, __) => UpdatePreview();
        Tokens.Add(token);
        SelectedToken = token;
        // Clearing the input makes AddFixedTextCommand's predicate false until new text is typed.
        FixedText = string.Empty;
        UpdatePreview();
    }

    void RemoveToken()
    {
        if (SelectedToken == null) return;
        Tokens.Remove(SelectedToken);
        // Selection moves to the last remaining token, or to null when the list becomes empty.
        SelectedToken = Tokens.LastOrDefault();
        UpdatePreview();
    }

    void MoveUp()
    {
        if (SelectedToken == null) return;
        int idx = Tokens.IndexOf(SelectedToken);
        if (idx <= 0) return;
        // Move shifts the same object, so SelectedToken still refers to the moved token
        // afterwards.
        Tokens.Move(idx, idx - 1);
        UpdatePreview();
    }

    void MoveDown()
    {
        if (SelectedToken == null) return;
        int idx = Tokens.IndexOf(SelectedToken);
        if (idx >= Tokens.Count - 1) return;
        Tokens.Move(idx, idx + 1);
        UpdatePreview();
    }

    void MoveTop()
    {
        if (SelectedToken == null) return;
        int idx = Tokens.IndexOf(SelectedToken);
        if (idx <= 0) return;
        Tokens.Move(idx, 0);
        UpdatePreview();
    }

    void MoveBottom()
    {
        if (SelectedToken == null) return;
        int idx = Tokens.IndexOf(SelectedToken);
        if (idx >= Tokens.Count - 1) return;
        Tokens.Move(idx, Tokens.Count - 1);
        UpdatePreview();
    }

    /// <summary>
    /// Takes one DateTime.Now reading so all date tokens in a preview agree; a name that is not a
    /// date token shows as a bracketed placeholder. For tokens "Sheet Number" then "YYMMDD
    /// (current)" with separator "-", the preview is "[Sheet Number]-" followed by six date digits.
    /// </summary>
    public void UpdatePreview()
    {
        if (Tokens.Count == 0)
        {
            PreviewText = "(no tokens)";
            return;
        }

        DateTime now = DateTime.Now;
        PreviewText = BuildFileName(false, paramName =>
        {
            return ResolveDateToken(paramName, now) ?? $"[{paramName}]";
        });
    }

    /// <summary>
    /// Builds filename from Tokens.
    /// sampleValues=true uses parameter name as literal (for preview without real doc).
    /// </summary>
    public string BuildFileName(bool sampleValues = false,
        Func<string, string> resolver = null)
    {
        // Applies the static builder to this dialog's Tokens.
        return BuildFileName(Tokens, sampleValues, resolver);
    }

    /// <summary>
    /// A separator is written only between two non-empty parts and is taken from the earlier part's
    /// token: tokens A (separator "_"), an empty B and C (separator "-") give "A_C", because B is
    /// skipped without replacing the pending separator and nothing follows C.
    /// </summary>
    public static string BuildFileName(IList<NamingTokenModel> tokens,
        bool sampleValues = false, Func<string, string> resolver = null)
    {
        StringBuilder sb = new StringBuilder();
        string pendingSeparator = null;

        for (int i = 0; i < tokens.Count; i++)
        {
            NamingTokenModel token = tokens[i];
            string part;

            if (token.IsFixedText)
            {
                part = token.Prefix ?? string.Empty;
            }
            else
            {
                // With sampleValues the parameter name itself is used; otherwise the resolver's
                // value, falling back to the parameter name when the resolver is null or returns
                // null. An empty string from the resolver drops the token entirely, prefix and
                // suffix included.
                string value = sampleValues
                    ? token.ParameterName
                    : resolver?.Invoke(token.ParameterName) ?? token.ParameterName;

                part = string.IsNullOrEmpty(value)
                    ? string.Empty
                    : (token.Prefix + value + token.Suffix);
            }

            if (part.Length == 0) continue;

            // The length check keeps a separator from leading the result.
            if (sb.Length > 0 && !string.IsNullOrEmpty(pendingSeparator))
                sb.Append(pendingSeparator);

            sb.Append(part);
            // A null or empty separator means the next part is joined with nothing between.
            pendingSeparator = token.Separator;
        }

        return sb.ToString();
    }

    /// <summary>
    /// Names must match exactly, case included; any other name returns null so callers can fall
    /// back. Plain forms are unpadded and "2 digits" forms are zero-padded, so on the 5th of a
    /// month "Day (current)" gives "5" and its 2-digit form "05"; hours use the 24-hour "HH"
    /// pattern.
    /// </summary>
    public static string ResolveDateToken(string paramName, DateTime now) => paramName switch
    {
        "Day (current)"                  => now.Day.ToString(),
        "Day (current) - 2 digits"       => now.ToString("dd"),
        "Month (current)"                => now.Month.ToString(),
        "Month (current) - 2 digits"     => now.ToString("MM"),
        "Year (current)"                 => now.Year.ToString(),
        "Year (current) - 2 digits"      => now.ToString("yy"),
        "Hour (current)"                 => now.Hour.ToString(),
        "Hour (current) - 2 digits"      => now.ToString("HH"),
        "Minute (current)"               => now.Minute.ToString(),
        "Minute (current) - 2 digits"    => now.ToString("mm"),
        "Second (current)"               => now.Second.ToString(),
        "Second (current) - 2 digits"    => now.ToString("ss"),
        "YYMMDD (current)"               => now.ToString("yyMMdd"),
        _                                => null
    };

    void Ok()
    {
        // Confirmed is set before the close action runs, so an owner reading it after the close
        // sees the choice.
        Confirmed = true;
        _closeAction?.Invoke();
    }

    void Cancel()
    {
        Confirmed = false;
        _closeAction?.Invoke();
    }
}
