/*
 * Code-behind for a WPF window that loads its XAML and, once closed, disposes its DataContext if
 * that implements IDisposable.
 */
using System;
using FenbeVel.WPF;

namespace FenbeVel
{
    /// <summary>
    /// WaveTileWindow.xaml 的交互逻辑
    /// </summary>
    public partial class WaveTileWindow : BaseAQWindow
    {
        public WaveTileWindow()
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
