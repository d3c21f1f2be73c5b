/*
 * Plain data for one anchor option: label, note, model position in feet, and flags marking a
 * picked or known point.
 */
namespace FenbeVel
{
    /// <summary>
    /// One selectable anchor point.
    /// </summary>
    public sealed class EarthKmzAnchorChoice
    {
        public string Label { get; set; }
        public string Note { get; set; }

        public double XFeet { get; set; }
        public double YFeet { get; set; }
        public bool IsPick { get; set; }

        public bool IsKnown { get; set; }

        public EarthKmzAnchorChoice()
        {
        }
    }
}
