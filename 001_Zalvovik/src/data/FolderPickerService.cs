/*
 * Shows a folder picker preset to the given path when that path is not blank. It returns the
 * chosen path on OK and null for any other result.
 */
using System.Windows.Forms;

namespace data;

internal static class FolderPickerService
{
    public static string? PickFolder(string? initialPath)
    {
        using var dialog = new FolderBrowserDialog();
        if (!string.IsNullOrWhiteSpace(initialPath))
        {
            dialog.SelectedPath = initialPath;
        }

        DialogResult result = dialog.ShowDialog();
        return result == DialogResult.OK ? dialog.SelectedPath : null;
    }
}
