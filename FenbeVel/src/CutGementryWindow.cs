/*
 * Window shell for the cut tool, which only turns off the base class's transparent chrome.
 */
using System.Windows;
using FenbeVel.WPF;

namespace FenbeVel
{
    public partial class CutGementryWindow : BaseAQWindow
    {
        protected override bool UseTransparentChrome => false;
        public CutGementryWindow() => InitializeComponent();
    }
}
