using Autodesk.Revit.DB;

namespace FenbeVel.WPF.BeldaTra
{
}
