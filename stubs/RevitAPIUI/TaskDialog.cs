// Stand-in for the Revit API (Autodesk.Revit.UI.TaskDialog), written for FenbeVel from its call sites; not Autodesk's code.
using System;

namespace Autodesk.Revit.UI
{
    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }

    public enum TaskDialogIcon { TaskDialogIconNone, TaskDialogIconShield, TaskDialogIconInformation, TaskDialogIconError, TaskDialogIconWarning }

    /// <summary>Revit's message dialog. The stand-in writes the text to the console and answers with the default button.</summary>
    public partial class TaskDialog
    {
        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string TitleAutoPrefix { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string FooterText { get; set; }
        public string ExpandedContent { get; set; }
        public string VerificationText { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Ok;
        public TaskDialogResult DefaultButton { get; set; }
        public bool AllowCancellation { get; set; } = true;

        /// <summary>
        /// Ignored here, so Show never returns a CommandLink result; in Revit the link appears in
        /// the dialog and clicking it returns that id.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) { }
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) { }
        /// <summary>
        /// Always false here; in Revit it reports whether the user ticked the box labelled by
        /// VerificationText.
        /// </summary>
        public bool WasVerificationChecked() => false;

        public TaskDialogResult Show()
        {
            Console.WriteLine($"[TaskDialog] {Title}: {MainInstruction} {MainContent}".TrimEnd());
            if (DefaultButton != TaskDialogResult.None) return DefaultButton;
            return CommonButtons.HasFlag(TaskDialogCommonButtons.Ok) ? TaskDialogResult.Ok : TaskDialogResult.Cancel;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons, TaskDialogResult defaultButton) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons, DefaultButton = defaultButton }.Show();
    }

    public enum TaskDialogCommandLinkId { CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
}
