/*
 * Wrappers around the Microsoft.Win32 open, save and folder dialogs that return the chosen path,
 * or an empty string when the dialog is cancelled, so callers test for empty rather than null.
 */
namespace FenbeVel
{
    using Microsoft.Win32;

    public static class AQOfficeUtils
    {
        public static string GetPathDialog(string title, string filter = "All files|*.*")
        {
            var o = new OpenFileDialog { Title = title, Filter = filter };
            // ShowDialog returns bool?, so comparing to true treats a null result as a cancel too.
            return o.ShowDialog() == true ? o.FileName : string.Empty;
        }

        public static string GetSavePathDialog(string title, string filter = "All files|*.*", string defaultFileName = "")
        {
            var o = new SaveFileDialog { Title = title, Filter = filter, FileName = defaultFileName };
            return o.ShowDialog() == true ? o.FileName : string.Empty;
        }

        public static string GetFolderDialog(string description = "Select folder")
        {
            var o = new OpenFolderDialog { Title = description };
            return o.ShowDialog() == true ? o.FolderName : string.Empty;
        }
    }
}
