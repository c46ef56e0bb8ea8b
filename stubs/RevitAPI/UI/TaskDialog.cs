// Stand-in for the Revit API (the host program): task dialogs. Nothing is drawn; each shown dialog
// is recorded in Shown and answered by Answer, which a test may set (by default the dialog is closed).
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum TaskDialogResult
    {
        None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8,
        CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004
    }

    public enum TaskDialogCommandLinkId
    {
        CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004
    }

    [Flags]
    public enum TaskDialogCommonButtons { None = 0, Ok = 1, Yes = 2, No = 4, Cancel = 8, Retry = 16, Close = 32 }

    public enum TaskDialogIcon
    {
        TaskDialogIconNone, TaskDialogIconWarning, TaskDialogIconError, TaskDialogIconInformation, TaskDialogIconShield
    }

    public class TaskDialog : IDisposable
    {
        public static readonly List<TaskDialog> Shown = new List<TaskDialog>();

        public static Func<TaskDialog, TaskDialogResult> Answer = _ => TaskDialogResult.Close;

        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string FooterText { get; set; }
        public string VerificationText { get; set; }
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; }
        public TaskDialogResult DefaultButton { get; set; }
        public bool AllowCancellation { get; set; } = true;
        public bool TitleAutoPrefix { get; set; } = true;
        public Dictionary<TaskDialogCommandLinkId, string> CommandLinks { get; } = new Dictionary<TaskDialogCommandLinkId, string>();

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => CommandLinks[id] = mainContent;

        /// <summary>
        /// The supporting text is dropped in this stub; Revit shows it under the link.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingText) => CommandLinks[id] = mainContent;

        /// <summary>
        /// Always false here, unlike Revit, which reports whether the user ticked the verification
        /// box.
        /// </summary>
        public bool WasVerificationChecked() => false;

        public TaskDialogResult Show()
        {
            Shown.Add(this);
            return Answer(this);
        }

        public static TaskDialogResult Show(string title, string mainInstruction)
            => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
            => new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();

        public void Dispose() { }
    }
}
