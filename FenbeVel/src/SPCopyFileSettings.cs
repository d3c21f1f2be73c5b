namespace FenbeVel
{
    /// <summary>
    /// Saved paths of the two SP Copy File sides, stored under Key.
    /// </summary>
    public class SPCopyFileSettings : AQToolSettings
    {
        public const string Key = "SPCopyFile";
        public string InputPath { get; set; } = string.Empty;
        public string ComparisonPath { get; set; } = string.Empty;
    }
}
