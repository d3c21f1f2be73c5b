/*
 * Code-behind for the roof tile window. It builds the XAML content when constructed, disposes a
 * disposable DataContext after the window closes, and handles a Clear button that resets the level
 * offset.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class RoofTileWindow : BaseAQWindow
    {
        public RoofTileWindow()
        {
            InitializeComponent();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The base close handling runs first, and the view model is disposed afterwards.
            base.OnClosed(e);
            // 如果对应的 ViewModel 实现了 IDisposable 接口，窗口关闭时必须清理它
            if (DataContext is IDisposable vm)
            {
                vm.Dispose();
            }
        }

        /// <summary>
        /// 一键将设计标高偏置清零
        /// </summary>
        private void ClearOffsetFromLevel_Click(object sender, RoutedEventArgs e)
        {
            // The reset and refocus run only when the DataContext is a RoofTileViewModel; any
            // other DataContext makes the click do nothing.
            if (DataContext is RoofTileViewModel vm)
            {
                vm.CornerOffsetFromLevel = 0.0;

                // 按 Clear 后让光标回到输入框，方便用户直接手动敲新数字
                txtOffsetFromLevel.Focus();
                txtOffsetFromLevel.SelectAll();
            }
        }
    }
}
