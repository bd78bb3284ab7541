using System;

namespace Procyon.TaskDialog
{
    /// <summary>
    /// The icon shown beside the main instruction.
    /// </summary>
    public enum TaskDialogIcon
    {
        Error,
    }

    /// <summary>
    /// A command button; the first line of the text is its title, the rest its note.
    /// </summary>
    public class TaskDialogButton
    {
        public int ButtonId;
        public string ButtonText;

        public TaskDialogButton(int id, string text)
        {
            ButtonId = id;
            ButtonText = text;
        }
    }

    /// <summary>
    /// The settings of a task dialog (comctl32's TaskDialogIndirect). This build has no binding
    /// to that function, so it reports itself unavailable on every OS and callers take their
    /// MessageBox path.
    /// </summary>
    public class TaskDialog
    {
        public static bool IsAvailableOnThisOS
        {
            get { return false; }
        }

        public string WindowTitle;
        public string MainInstruction;
        public string Content;
        public string ExpandedInformation;
        public TaskDialogButton[] Buttons;
        public bool ExpandFooterArea;
        public bool UseCommandLinks;
        public TaskDialogIcon MainIcon;

        /// <summary>
        /// Would show the dialog and return the id of the chosen button.
        /// </summary>
        public int Show()
        {
            throw new PlatformNotSupportedException("The task dialog is not available on this OS.");
        }
    }
}
