/*
 * Four discipline values: Architecture, Structure, MEPG and Other.
 */
namespace FenbeVel
{
    public enum DisciplineType
    {
        Architecture,
        Structure,
        MEPG,
        Other
    }
}
