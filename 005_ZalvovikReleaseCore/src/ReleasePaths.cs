/*
 * Derives every installer path from a single application-data root: the plugin tree, the updater
 * tree, backups, logs, state files and the per-version Revit add-in files.
 */
namespace Zalvovik.Release.Core;

public sealed class ReleasePaths
{
    public ReleasePaths(string? appDataRoot = null)
    {
        // A null, empty or whitespace root falls back to the current user's roaming
        // ApplicationData folder.
        AppDataRoot = string.IsNullOrWhiteSpace(appDataRoot)
            ? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData)
            : appDataRoot;
    }

    public string AppDataRoot { get; }

    public string PluginRoot => Path.Combine(AppDataRoot, "FensaTor");

    public string UpdaterRoot => Path.Combine(AppDataRoot, "ZalvovikUpdater");

    /// <summary>
    /// Backups and logs live inside PluginRoot, which is why CreateBackup has to exclude BackupRoot
    /// when it copies the plugin tree.
    /// </summary>
    public string BackupRoot => Path.Combine(PluginRoot, "_backup");

    public string LogsRoot => Path.Combine(PluginRoot, "_logs");

    public string InstallStatePath => Path.Combine(PluginRoot, "install-state.json");

    public string ReleaseManifestPath => Path.Combine(PluginRoot, "release-manifest.json");

    public string GetPluginDirectory(string revitVersion) => Path.Combine(PluginRoot, revitVersion);

    public string GetAddinsDirectory(string revitVersion)
        => Path.Combine(AppDataRoot, "Autodesk", "Revit", "Addins", revitVersion);

    /// <summary>
    /// For version "2024" this gives Addins\2024\!!!Zalvovik2024.addin.
    /// </summary>
    public string GetAddinPath(string revitVersion)
        => Path.Combine(GetAddinsDirectory(revitVersion), "!!!Zalvovik" + revitVersion + ".addin");

    /// <summary>
    /// PackageInstaller extracts each version's package under this folder, in an "extract"
    /// subfolder.
    /// </summary>
    public string GetUpdateWorkDirectory(string version)
        => Path.Combine(UpdaterRoot, "Data", version);
}
