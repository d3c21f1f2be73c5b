using System.Windows.Controls;

namespace FenbeVel.WPF.BeldaTra;

/// <summary>Search box of the parameter grid.</summary>
public class SearchTextBox : TextBox
{
    public SearchTextBox()
    {
        ToolTip = "Search";
    }
}
