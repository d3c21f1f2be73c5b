using System.Windows.Controls;

namespace FenbeVel.WPF.BeldaTra
{
    /// <summary>The grid the tool windows name as uc:DataGridAQ: a plain DataGrid.</summary>
    public class DataGridAQ : DataGrid
    {
    }
}
