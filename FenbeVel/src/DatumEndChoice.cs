/*
 * Which end of a datum to act on: start, end or both.
 */
namespace FenbeVel
{
    public enum DatumEndChoice
    {
        Start,
        End,
        Both
    }
}
