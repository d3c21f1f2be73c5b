/*
 * Plain options for projecting to a surface: face pick or parameter use, axis, parameter name and
 * snap side.
 */
namespace FenbeVel
{
    public class ProjectToSurfaceSettings
    {
        public const string Key = "ProjectToSurface";

        public bool UseFacePick { get; set; }
        public bool UseParameter { get; set; }
        public string SelectedAxis { get; set; } = "Z";
        public string SelectedParam { get; set; } = "";
        public string SnapSide { get; set; } = "Top";
    }
}
