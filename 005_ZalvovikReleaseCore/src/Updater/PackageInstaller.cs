/*
 * Installs a downloaded update. It checks the zip against the manifest hash, extracts it, and
 * checks every listed file's hash. It can back up the current plugin tree, then replaces each
 * Revit version's plugin folder and .addin file. It writes the new install state and copies the
 * manifest into PluginRoot. Last, it may start a bundled runner that replaces the updater once
 * this process exits. The order matters: verification comes before anything on disk is replaced,
 * and the old state is read before the new manifest overwrites it.
 */
using System.IO.Compression;
using Zalvovik.Release.Core.Models;

namespace Zalvovik.Release.Core.Updater;

public sealed class PackageInstaller
{
    /// <summary>
    /// True when the last Install started the self-update runner, which waits for this process to exit.
    /// </summary>
    public bool SelfUpdateStarted { get; private set; }

    /// <summary>
    /// Returns the saved state. Any check that fails throws before the plugin folders are touched.
    /// </summary>
    public InstallState Install(UpdateInstallOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.ManifestPath))
            throw new ArgumentException("Не указан путь к release-manifest.json.", nameof(options));

        if (string.IsNullOrWhiteSpace(options.PackagePath))
            throw new ArgumentException("Не указан путь к zip-пакету обновления.", nameof(options));

        // The check runs unless the caller opts out, because installed plugin files are replaced
        // further down.
        if (!options.AllowWhenRevitIsRunning && RevitProcessGuard.IsRevitRunning())
            throw new InvalidOperationException("Revit запущен. Закройте Revit перед установкой обновления.");

        var manifest = ManifestJson.Load<ReleaseManifest>(options.ManifestPath);
        // The whole zip is checked against the manifest hash before extraction.
        HashService.EnsureSha256(options.PackagePath, manifest.PackageSha256);

        var paths = new ReleasePaths(options.AppDataRoot);
        var workDir = paths.GetUpdateWorkDirectory(manifest.Version);
        var extractDir = Path.Combine(workDir, "extract");

        // Recreating the folder clears a previous extraction of the same version, since
        // ExtractToDirectory throws when a file it would write already exists.
        FileSystemTools.RecreateDirectory(extractDir);
        ZipFile.ExtractToDirectory(options.PackagePath, extractDir);
        // Every file the manifest lists must exist in the extraction and match its hash, before
        // any installed file changes.
        ValidateExtractedFiles(manifest, extractDir);

        // The backup is taken before InstallRevitPackage recreates the plugin folders.
        if (options.CreateBackup)
            CreateBackup(paths, manifest.Version);

        // Packages are installed in manifest order. A missing plugin folder throws after earlier
        // packages have already been replaced.
        foreach (var package in manifest.RevitPackages)
            InstallRevitPackage(paths, extractDir, package);

        // State is loaded before the new manifest is copied in, so it reflects the previous
        // install. The ??= below keeps an earlier InstalledAtUtc and sets it only on a first
        // install.
        var state = InstallStateDetector.LoadOrDetect(paths);
        state.InstalledVersion = manifest.Version;
        state.Channel = manifest.Channel;
        state.InstalledAtUtc ??= DateTimeOffset.UtcNow;
        state.LastUpdatedAtUtc = DateTimeOffset.UtcNow;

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

        Directory.CreateDirectory(paths.PluginRoot);
        // The copied manifest lets InstallStateDetector rebuild the state later if
        // install-state.json is missing.
        File.Copy(options.ManifestPath, paths.ReleaseManifestPath, overwrite: true);
        ManifestJson.Save(paths.InstallStatePath, state);
        // The runner payload is looked for in the "updater" folder of the extraction. A package
        // without it leaves SelfUpdateStarted false.
        SelfUpdateStarted = SelfUpdateLauncher.TryLaunch(Path.Combine(extractDir, "updater"), paths, manifest.Version);
        return state;
    }

    private static void ValidateExtractedFiles(ReleaseManifest manifest, string extractDirectory)
    {
        foreach (var file in manifest.Files)
        {
            // Manifest paths use forward slashes and are converted to the local separator.
            var path = Path.Combine(extractDirectory, file.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(path))
                throw new FileNotFoundException("В распакованном пакете отсутствует файл из manifest: " + file.RelativePath, path);
            HashService.EnsureSha256(path, file.Sha256);
        }
    }

    private static void CreateBackup(ReleasePaths paths, string version)
    {
        // The folder name holds the version and the UTC time to the second, for example
        // update-1.2-20240101-120000. Two runs in the same second share a folder, and files are
        // overwritten.
        var backupDir = Path.Combine(paths.BackupRoot, $"update-{version}-{DateTime.UtcNow:yyyyMMdd-HHmmss}");
        Directory.CreateDirectory(backupDir);

        // On a first install there is nothing to copy, so only the empty backup folder remains.
        if (!Directory.Exists(paths.PluginRoot))
            return;

        // _backup внутри PluginRoot создаётся этим процессом. Не копируем его в бесконечную матрёшку.
        foreach (var child in Directory.EnumerateFileSystemEntries(paths.PluginRoot)
                     .Where(path => !Path.GetFullPath(path).StartsWith(Path.GetFullPath(paths.BackupRoot), StringComparison.OrdinalIgnoreCase)))
        {
            var name = Path.GetFileName(child);
            // Copies go under a FensaTor subfolder of the backup, keeping each entry's name.
            var target = Path.Combine(backupDir, "FensaTor", name);
            if (Directory.Exists(child))
                FileSystemTools.CopyDirectory(child, target, overwrite: true);
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target) ?? backupDir);
                File.Copy(child, target, overwrite: true);
            }
        }
    }

    private static void InstallRevitPackage(ReleasePaths paths, string extractDirectory, RevitPackageInfo package)
    {
        // Each package's files must be in plugin/{RevitVersion} inside the extraction.
        var sourceDir = Path.Combine(extractDirectory, "plugin", package.RevitVersion);
        if (!Directory.Exists(sourceDir))
            throw new DirectoryNotFoundException("В пакете нет папки plugin/" + package.RevitVersion + ".");

        var pluginDir = paths.GetPluginDirectory(package.RevitVersion);
        // Recreating the folder removes files from the old version that the new package no longer
        // has.
        FileSystemTools.RecreateDirectory(pluginDir);
        FileSystemTools.CopyDirectory(sourceDir, pluginDir, overwrite: true);

        var addinsDir = paths.GetAddinsDirectory(package.RevitVersion);
        Directory.CreateDirectory(addinsDir);
        File.WriteAllText(paths.GetAddinPath(package.RevitVersion), AddinManifestBuilder.Build(package));
    }
}
