/*
 * Shows a WinForms folder browser, starting at initialPath when it is not blank, and returns the
 * chosen path, or null unless the user confirms with OK.
 */
using System.Windows.Forms;

namespace data
{
    internal static class FolderPickerService
    {
        public static string PickFolder(string initialPath)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                if (!string.IsNullOrWhiteSpace(initialPath))
                {
                    dialog.SelectedPath = initialPath;
                }

                return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }
    }
}
