/*
 * Advisor window built on the shared base window, with transparent chrome turned off.
 */
using FenbeVel.WPF;

namespace FenbeVel;

public partial class LoBanAdvisorWindow : BaseAQWindow
{
    public LoBanAdvisorWindow()
    {
        InitializeComponent();
    }

    protected override bool UseTransparentChrome => false;
}
