/*
 * Settings for building a release package, with defaults for version, channel, source folders,
 * output folder, server base URL and target Revit versions.
 */
namespace Zalvovik.Release.Core.Publisher;

public sealed class PackageBuildOptions
{
    public string Version { get; set; } = "16.0.0.30";

    public string Channel { get; set; } = "stable";

    public string SourceDirectory { get; set; } = @"C:\ZalvovikAppSource";

    public string BootstrapSourceDirectory { get; set; } = @"C:\ZalvovikMigrationBootstrap";

    public string? UpdaterSourceDirectory { get; set; }

    public string OutputDirectory { get; set; } = @"release";

    /// <summary>
    /// The default comes from the same constant that the update endpoints are built on.
    /// </summary>
    public string PublicBaseUrl { get; set; } = UpdateServerEndpoints.PublicBaseUrl;

    /// <summary>
    /// Each entry is a Revit version string. It names the plugin\{version} folder and the .addin
    /// file of that version.
    /// </summary>
    public List<string> RevitVersions { get; set; } = ["2019", "2020", "2021", "2022", "2023", "2024", "2025", "2026", "2027"];

    public bool IsMigrationRelease { get; set; } = true;

    public bool IncludePdb { get; set; }
}
