/*
 * Provides the directory helpers that the installer uses to copy trees and wipe target folders.
 */
namespace Zalvovik.Release.Core;

public static class FileSystemTools
{
    public static void CopyDirectory(string sourceDirectory, string targetDirectory, bool overwrite)
    {
        Directory.CreateDirectory(targetDirectory);

        // Recursive enumeration only yields files, so empty subfolders in the source are not
        // recreated in the target.
        foreach (var file in Directory.EnumerateFiles(sourceDirectory, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(sourceDirectory, file);
            var targetFile = Path.Combine(targetDirectory, relative);
            // The parent folder is created for each file because nested folders are not created in
            // any other step.
            Directory.CreateDirectory(Path.GetDirectoryName(targetFile) ?? targetDirectory);
            File.Copy(file, targetFile, overwrite);
        }
    }

    /// <summary>
    /// Sorts by the relative path with case-insensitive ordinal comparison, so the order is stable
    /// whatever the enumeration order of the file system is.
    /// </summary>
    public static IEnumerable<string> EnumerateFilesSorted(string directory)
        => Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories)
            .OrderBy(path => Path.GetRelativePath(directory, path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Everything already under the directory is deleted, so callers get an empty folder that
    /// exists.
    /// </summary>
    public static void RecreateDirectory(string directory)
    {
        if (Directory.Exists(directory))
            Directory.Delete(directory, recursive: true);

        Directory.CreateDirectory(directory);
    }
}
