using System.Windows;
using System.Windows.Controls;

namespace FenbeVel.WPF;

/// <summary>Editable combo box that searches its items by typed text; Placeholder is shown as its tooltip.</summary>
public class SearchComboBox : ComboBox
{
    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(SearchComboBox),
            new PropertyMetadata(null, (d, e) => ((SearchComboBox)d).ToolTip = e.NewValue));

    public SearchComboBox()
    {
        IsEditable = true;
        IsTextSearchEnabled = true;
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }
}
