/*
 * Copy status labels kept as strings whose values contain spaces, e.g. SameNameAndGuid is "Same
 * Name + GUID", so compare against these constants, not against member names.
 */
namespace FenbeVel
{
    public static class SPCopyFileStatuses
    {
        public const string Unique = "Unique";
        public const string SameName = "Same Name";
        public const string SameGuid = "Same GUID";
        public const string SameNameAndGuid = "Same Name + GUID";
        public const string New = "New";
        public const string CopiedPending = "Copied Pending";
        public const string Delete = "Delete";
        public const string Invalid = "Invalid";

    }
}
