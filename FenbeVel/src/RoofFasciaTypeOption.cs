/*
 * Pairs a display name with a Revit ElementId and UniqueId. ToString returns Name, so lists show
 * it.
 */
using Autodesk.Revit.DB;

namespace FenbeVel
{
    public sealed class RoofFasciaTypeOption
    {
        public string Name { get; init; }
        public ElementId Id { get; init; }
        public string UniqueId { get; init; }

        public override string ToString() => Name;
    }
}
