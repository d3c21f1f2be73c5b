/*
 * Three ways to set the grid: a lat/lon anchor, from Revit, or by hand.
 */
namespace FenbeVel
{
    public enum EarthKmzGridMode
    {
        LatLonAnchor,
        FromRevit,
        ByHand
    }
}
