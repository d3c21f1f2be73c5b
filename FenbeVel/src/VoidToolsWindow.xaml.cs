/*
 * Code-behind for the void tools window; when it closes, it disposes its data context if that
 * object is disposable.
 */
using System;
using System.Windows;
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class VoidToolsWindow : BaseAQWindow
    {
        public VoidToolsWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosed(EventArgs e)
        {
            (DataContext as IDisposable)?.Dispose();
            base.OnClosed(e);
        }
    }
}
