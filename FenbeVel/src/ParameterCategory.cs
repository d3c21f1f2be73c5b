/*
 * Three parameter kinds: system, shared or family parameters.
 */
namespace FenbeVel
{
    public enum ParameterCategory
    {
        System,
        Shared,
        Family
    }
}
