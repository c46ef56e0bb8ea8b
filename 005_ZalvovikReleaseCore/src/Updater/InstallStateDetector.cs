/*
 * Works out what is currently installed, for PackageInstaller to update.
 */
using Zalvovik.Release.Core.Models;

namespace Zalvovik.Release.Core.Updater;

public static class InstallStateDetector
{
    /// <summary>
    /// A saved install-state.json is used first. Without it, the state is rebuilt from a
    /// release-manifest.json left in PluginRoot. Without either, an empty InstallState is returned.
    /// </summary>
    public static InstallState LoadOrDetect(ReleasePaths paths)
    {
        if (File.Exists(paths.InstallStatePath))
            return ManifestJson.Load<InstallState>(paths.InstallStatePath);

        // This is the same path as paths.ReleaseManifestPath.
        var manifestPath = Path.Combine(paths.PluginRoot, "release-manifest.json");
        if (!File.Exists(manifestPath))
            return new InstallState();

        var manifest = ManifestJson.Load<ReleaseManifest>(manifestPath);
        // The manifest carries no separate install time, so its publish time fills both
        // timestamps.
        var state = new InstallState
        {
            ProductName = manifest.ProductName,
            InstalledVersion = manifest.Version,
            Channel = manifest.Channel,
            InstalledAtUtc = manifest.PublishedAtUtc,
            LastUpdatedAtUtc = manifest.PublishedAtUtc
        };

        // Entries are keyed by Revit version string. The directory, .addin and assembly paths are
        // derived exactly as PackageInstaller derives them.
        foreach (var package in manifest.RevitPackages)
        {
            var pluginDir = paths.GetPluginDirectory(package.RevitVersion);
            state.RevitVersions[package.RevitVersion] = new InstalledRevitVersionState
            {
                RevitVersion = package.RevitVersion,
                PluginDirectory = pluginDir,
                AddinPath = paths.GetAddinPath(package.RevitVersion),
                AssemblyPath = Path.Combine(pluginDir, package.AssemblyName + ".dll")
            };
        }

        return state;
    }
}
