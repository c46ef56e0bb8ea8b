/*
 * Inputs for PackageInstaller.Install. Empty paths are rejected, a null AppDataRoot means the
 * roaming ApplicationData folder, and the backup and Revit-running checks are on by default.
 */
namespace Zalvovik.Release.Core.Updater;

public sealed class UpdateInstallOptions
{
    public string ManifestPath { get; set; } = string.Empty;

    public string PackagePath { get; set; } = string.Empty;

    public string? AppDataRoot { get; set; }

    public bool CreateBackup { get; set; } = true;

    public bool AllowWhenRevitIsRunning { get; set; }
}
