// Stand-in for the Revit host API (see README, 'Stand-ins'): only what the add-ins call.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    /// <summary>The host's message dialog. No user answers here: Show writes the text and returns Cancel.</summary>
    public class TaskDialog
    {
        /// <summary>
        /// In this stub, the command links are only stored in a list and never shown or offered as
        /// a choice; Revit shows each one as a button the user can pick.
        /// </summary>
        private readonly List<KeyValuePair<TaskDialogCommandLinkId, string>> _links = new List<KeyValuePair<TaskDialogCommandLinkId, string>>();

        public TaskDialog(string title) { Title = title; }

        public string Title { get; set; }
        public string MainInstruction { get; set; }
        public string MainContent { get; set; }
        public string ExpandedContent { get; set; }
        public string FooterText { get; set; }
        public bool TitleAutoPrefix { get; set; } = true;
        public bool AllowCancellation { get; set; } = true;
        public TaskDialogIcon MainIcon { get; set; }
        public TaskDialogCommonButtons CommonButtons { get; set; } = TaskDialogCommonButtons.Close;
        public TaskDialogResult DefaultButton { get; set; }

        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent) => _links.Add(new KeyValuePair<TaskDialogCommandLinkId, string>(id, mainContent));

        /// <summary>
        /// In this stub, the supporting text is dropped; in Revit it appears under the link's main
        /// text.
        /// </summary>
        public void AddCommandLink(TaskDialogCommandLinkId id, string mainContent, string supportingContent) => AddCommandLink(id, mainContent);

        public TaskDialogResult Show()
        {
            // ExpandedContent and FooterText are not written out here, though Revit shows them in
            // the dialog.
            Console.WriteLine("[TaskDialog] " + Title + ": " + MainInstruction + (string.IsNullOrEmpty(MainContent) ? string.Empty : " " + MainContent));
            return TaskDialogResult.Cancel;
        }

        public static TaskDialogResult Show(string title, string mainInstruction) => new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons) =>
            new TaskDialog(title) { MainInstruction = mainInstruction, CommonButtons = buttons }.Show();
    }
}
