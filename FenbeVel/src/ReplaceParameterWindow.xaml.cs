/*
 * Code-behind for the replace-parameter window; it only loads its XAML layout.
 */
using System.Windows;
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class ReplaceParameterWindow : BaseAQWindow
    {
        public ReplaceParameterWindow()
        {
            InitializeComponent();
        }
    }
}
