/*
 * Window code-behind that loads its XAML. When the window closes, it disposes the DataContext if
 * that object implements IDisposable.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class SPCopyFileWindow : BaseAQWindow
    {
        public SPCopyFileWindow()
        {
            this.InitializeComponent();
            // Dispose VM when window closes
            this.Closed += this.OnClosed;
        }

        private void OnClosed(object sender, EventArgs e)
        {
            if (this.DataContext is IDisposable d)
                d.Dispose();
        }
    }
}
