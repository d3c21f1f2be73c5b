/*
 * Window code-behind that disposes its DataContext, if it is IDisposable, after the window closes.
 */
using System;
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class WaveCurtainPanelWindow : BaseAQWindow
    {
        public WaveCurtainPanelWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            (DataContext as IDisposable)?.Dispose();
        }
    }
}
