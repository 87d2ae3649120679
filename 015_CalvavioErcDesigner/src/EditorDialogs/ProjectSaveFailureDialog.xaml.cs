/*
 * Tells the user why saving a project failed and records in Choice which of Retry, Save As, Keep
 * Editing or Discard they picked, for the caller to read after the window closes. Describe turns
 * an exception into a user-facing message by unwrapping copy errors, then matching the innermost
 * exception's type, Win32 error code and exact message text.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace Calvavio.ErcDesigner.EditorDialogs
{
    public partial class ProjectSaveFailureDialog : RadWindow
    {
        /// <summary>
        /// Keep Editing is the default, so closing the window by any route other than the other
        /// buttons reads the same as Keep Editing.
        /// </summary>
        internal SaveFailureChoice Choice { get; private set; } = SaveFailureChoice.KeepEditing;

        internal ProjectSaveFailureDialog(string name, Exception error, string lastSaved, bool closing)
        {
            InitializeComponent();
            Owner = Application.Current?.MainWindow;
            Explanation.Text = $"Project “{name}” could not be saved.\n\n{Describe(error)}";
            LastSave.Text = $"Last successful save: {lastSaved}";
            // Discard is offered only when the failed save happened while closing.
            Discard.Visibility = closing ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Retry_Click(object sender, RoutedEventArgs e)
        {
            Choice = SaveFailureChoice.Retry;
            Close();
        }

        private void SaveAs_Click(object sender, RoutedEventArgs e)
        {
            Choice = SaveFailureChoice.SaveAs;
            Close();
        }

        private void KeepEditing_Click(object sender, RoutedEventArgs e) => Close();

        private void Discard_Click(object sender, RoutedEventArgs e)
        {
            Choice = SaveFailureChoice.Discard;
            Close();
        }

        internal static string Describe(Exception error)
        {
            // A copy error is described through its inner exception, with the affected path
            // appended on its own lines.
            if (error is ProjectCopyException copyError)
                return Describe(copyError.InnerException) + "\n\nFile or folder:\n" + copyError.AffectedPath;

            // GetBaseException goes to the innermost exception, so wrapper exceptions do not hide
            // the real cause.
            Exception actual = error.GetBaseException();
            // Checks run in order and the first match wins; the IOException tests below mask
            // HResult to its low 16 bits, so 0x80070020 gives 32.
            if (actual is UnauthorizedAccessException)
                return "You do not have permission to use this folder. Choose another folder or ask for access.";
            // HRESULT low-word 32 = sharing violation, 33 = lock violation (ERROR_*_VIOLATION).
            if (actual is IOException && (actual.HResult & 0xFFFF) is 32 or 33)
                return "The project is being used by another application. Close it there and try again, or choose another folder.";
            // 39 = ERROR_HANDLE_DISK_FULL, 112 = ERROR_DISK_FULL.
            if (actual is IOException && (actual.HResult & 0xFFFF) is 39 or 112)
                return "There is not enough free space. Free up some space or choose another drive.";
            if (actual is DirectoryNotFoundException or DriveNotFoundException or FileNotFoundException)
                return "The folder or a project file is no longer available. Check that the drive or network connection is available and try again.";
            if (actual is InvalidDataException)
                return "The project could not be read or checked. Try another saved version, or save your open changes as a new project.";
            // The remaining cases compare the exact message text, where case and punctuation
            // count; any other message falls back to a generic hint.
            return actual.Message switch
            {
                "A copied asset failed verification." => "A file changed while it was being copied. Stop editing that file and try again.",
                "The file was changed outside Designer. Save the project to another location to keep both versions." => "The saved project was changed by another application. Use Save As to keep both versions.",
                "The destination already contains files. Choose an empty location." => "This folder already contains files. Choose an empty folder for the new project.",
                "Source and destination must be separate folders; neither may contain the other." => "Choose a different folder outside the original project folder.",
                _ => "The operation could not be completed. Check that the folder is available, try again, or choose another folder."
            };
        }
    }
}
