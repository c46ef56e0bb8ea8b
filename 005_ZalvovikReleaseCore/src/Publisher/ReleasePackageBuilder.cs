/*
 * Turns a published build into a versioned release package and its metadata. Build stages
 * everything under OutputDirectory/Version/stage/package: a plugin folder for each Revit version,
 * its .addin manifest, migration bootstrap DLLs in the package root and an optional updater. It
 * checks each DLL's file version and WPF resources, deletes forbidden file names, records hash and
 * size for every remaining file, zips the tree, then writes release-manifest.json, last.xml and
 * checksums.sha256 beside the zip. The steps run in a fixed order, and any failed check throws
 * before the manifest and checksum files are written.
 */
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Linq;
using Zalvovik.Release.Core.Models;

namespace Zalvovik.Release.Core.Publisher;

/// <summary>
/// Keeps no instance state; Build only calls the static helpers below.
/// </summary>
public sealed class ReleasePackageBuilder
{
    /// <summary>
    /// In flat-source mode each entry is copied from the local NuGet package cache into every
    /// plugin folder. A missing file aborts the build, while a missing allow-list file is simply
    /// skipped.
    /// </summary>
    private static readonly NuGetRuntimeDependency[] NuGetRuntimeDependencies =
    [
        new("system.io.packaging", "4.7.0", "lib/netstandard2.0/System.IO.Packaging.dll"),
        new("system.resources.extensions", "4.7.0", "lib/netstandard2.0/System.Resources.Extensions.dll"),
        new("system.memory", "4.5.3", "lib/netstandard2.0/System.Memory.dll"),
        new("system.buffers", "4.4.0", "lib/netstandard2.0/System.Buffers.dll"),
        new("system.numerics.vectors", "4.4.0", "lib/net46/System.Numerics.Vectors.dll"),
        new("system.runtime.compilerservices.unsafe", "4.5.2", "lib/netstandard2.0/System.Runtime.CompilerServices.Unsafe.dll")
    ];

    /// <summary>
    /// Matched case-insensitively and copied only when present in the flat SourceDirectory. Several
    /// names also appear in NuGetRuntimeDependencies; those copies run later with overwrite, so the
    /// NuGet cache file is the one that ships.
    /// </summary>
    private static readonly HashSet<string> SharedDependencyAllowList = new(StringComparer.OrdinalIgnoreCase)
    {
        "DocumentFormat.OpenXml.dll",
        "Newtonsoft.Json.dll",
        "ExcelDataReader.dll",
        "ExcelDataReader.DataSet.dll",
        "System.IO.Packaging.dll",
        "System.Resources.Extensions.dll",
        "System.Memory.dll",
        "System.Buffers.dll",
        "System.Numerics.Vectors.dll",
        "System.Runtime.CompilerServices.Unsafe.dll"
    };

    /// <summary>
    /// Matched by file name only, case-insensitively, anywhere in the package tree. Removal runs
    /// after all copying, so it also covers per-version folders copied wholesale and the updater.
    /// </summary>
    private static readonly HashSet<string> ForbiddenFileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "System.Management.dll",
        "RevitAPI.dll",
        "RevitAPIUI.dll",
        "AdWindows.dll",
        "UIFramework.dll"
    };

    /// <summary>
    /// Keys are lowercase with forward slashes, matching the normalised names from
    /// ReadBamlResourceNames. Every plugin DLL must contain all of them.
    /// </summary>
    private static readonly string[] RequiredWpfBamlResources =
    [
        "core/progress/operationprogresswindow.baml",
        "datahelptelegramm/aboutwindow.baml",
        "datahelptelegramm/datawindow.baml",
        "deleteshp/deleteshpwindow.baml",
        "dimensions/dimensionswindow.baml",
        "doors/dooranalysiswindow.baml",
        "doors/doorsortwindow.baml",
        "doors/selecteddoorwindow.baml",
        "familyextractor/familyextractorwindow.baml",
        "finish_assign/assignwindow.baml",
        "finish_ceiling/ceilingcreatorwindow.baml",
        "finish_plintus/plintuswindow.baml",
        "finish_podschet/finishpodschetwindow.baml",
        "finish_walls/wallfinishwindow.baml",
        "finish_walls/walltypeselectionwindow.baml",
        "floors_create/floorscreatewindow.baml",
        "floors_draft/draftingwindow.baml",
        "otdelka/revitporozhkiwindow.baml",
        "otdelka/stairfinishwindow.baml",
        "proem/proemwindow.baml",
        "razvertki/razvertkiwindow.baml",
        "revitserver/revitserverwindow.baml",
        "roofs_draft/roofswindow.baml",
        "wallisinroom/wallsinroomwindow.baml",
        "windowsmaker/windowmakerwindow.baml"
    ];

    private sealed record NuGetRuntimeDependency(string PackageId, string Version, string RelativePath)
    {
        /// <summary>
        /// For the system.memory entry this gives
        /// &lt;UserProfile&gt;/.nuget/packages/system.memory/4.5.3/lib/netstandard2.0/System.Memory.dll,
        /// with '/' turned into the platform separator.
        /// </summary>
        public string ResolvePath()
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var platformRelativePath = RelativePath.Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(userProfile, ".nuget", "packages", PackageId, Version, platformRelativePath);
        }
    }

    /// <summary>
    /// Returns the same manifest it saves, with RevitPackages, Files, PackageSha256 and
    /// PackageSizeBytes filled in.
    /// </summary>
    public ReleaseManifest Build(PackageBuildOptions options)
    {
        if (!Directory.Exists(options.SourceDirectory))
        {
            throw new DirectoryNotFoundException("Папка исходной публикации не найдена: " + options.SourceDirectory);
        }

        // The zip is built from packageDirectory, so the archive root holds plugin/, addins/,
        // optional updater/ and the bootstrap DLLs. The stage folder itself stays in the release
        // folder.
        var releaseDirectory = Path.Combine(options.OutputDirectory, options.Version);
        var stageDirectory = Path.Combine(releaseDirectory, "stage");
        var packageDirectory = Path.Combine(stageDirectory, "package");
        var pluginDirectory = Path.Combine(packageDirectory, "plugin");
        var addinDirectory = Path.Combine(packageDirectory, "addins");
        var updaterDirectory = Path.Combine(packageDirectory, "updater");

        // Runs before any staging, so files from an earlier run of the same version are not meant
        // to be mixed into this package.
        FileSystemTools.RecreateDirectory(releaseDirectory);
        Directory.CreateDirectory(pluginDirectory);
        Directory.CreateDirectory(addinDirectory);

        // UnsupportedRevitVersions is always 2017 and 2018, whatever the options say.
        var manifest = new ReleaseManifest
        {
            Version = options.Version,
            Channel = options.Channel,
            IsMigrationRelease = options.IsMigrationRelease,
            PackageFileName = "ZalvovikAppSource.zip",
            UnsupportedRevitVersions = { "2017", "2018" }
        };

        // Per version the order is copy, version check, WPF check, .addin, then record. The checks
        // need the copied DLL in place, and a failure stops the loop before that version is added.
        foreach (var revitVersion in options.RevitVersions)
        {
            var package = CreatePackageInfo(revitVersion);
            var targetPluginDirectory = Path.Combine(pluginDirectory, revitVersion);

            CopyVersionFiles(options, package, targetPluginDirectory);
            ValidateAssemblyVersion(
                Path.Combine(targetPluginDirectory, package.AssemblyName + ".dll"),
                options.Version,
                "Основная DLL плагина");
            ValidateWpfResources(package, targetPluginDirectory);
            WriteAddin(package, Path.Combine(addinDirectory, revitVersion));
            manifest.RevitPackages.Add(package);
        }

        CopyMigrationBootstraps(options, packageDirectory);
        CopyUpdaterFiles(options, updaterDirectory);
        // This runs before FillFileEntries so deleted files appear neither in the manifest nor in
        // checksums.sha256.
        RemoveForbiddenFiles(packageDirectory);
        FillFileEntries(manifest, packageDirectory);

        // The zip sits in releaseDirectory, outside packageDirectory, so the archive never
        // includes itself. The old file is deleted because ZipFile.CreateFromDirectory throws when
        // the destination exists.
        var packagePath = Path.Combine(releaseDirectory, manifest.PackageFileName);
        if (File.Exists(packagePath))
        {
            File.Delete(packagePath);
        }

        // With includeBaseDirectory false, archive entry paths match the RelativePath values
        // already recorded in manifest.Files.
        ZipFile.CreateFromDirectory(packageDirectory, packagePath, CompressionLevel.Optimal, includeBaseDirectory: false);
        // Hash and size are taken after the zip is closed and before the manifest is saved, so the
        // saved JSON and checksums describe the final archive.
        manifest.PackageSha256 = HashService.ComputeSha256(packagePath);
        manifest.PackageSizeBytes = new FileInfo(packagePath).Length;

        ManifestJson.Save(Path.Combine(releaseDirectory, "release-manifest.json"), manifest);
        WriteLastXml(manifest, Path.Combine(releaseDirectory, "last.xml"), options.PublicBaseUrl);
        WriteChecksums(releaseDirectory, manifest);
        return manifest;
    }

    private static RevitPackageInfo CreatePackageInfo(string revitVersion)
    {
        // For "2024" this gives PluginFolder "plugin/2024", AssemblyName "Zalvovik_2024" and
        // AddinFileName "!!!Zalvovik2024.addin".
        return new RevitPackageInfo
        {
            RevitVersion = revitVersion,
            PluginFolder = "plugin/" + revitVersion,
            AssemblyName = "Zalvovik_" + revitVersion,
            AddinFileName = "!!!Zalvovik" + revitVersion + ".addin",
            TargetFramework = GetTargetFramework(revitVersion)
        };
    }

    /// <summary>
    /// 2027 and later give net10.0-windows, 2025–2026 give net8.0-windows, 2021–2024 give net48,
    /// and anything older (for example 2020) gives net47. A non-numeric version such as "2024R"
    /// makes int.Parse throw FormatException.
    /// </summary>
    private static string GetTargetFramework(string revitVersion)
    {
        var version = int.Parse(revitVersion);
        if (version >= 2027)
        {
            return "net10.0-windows";
        }

        if (version >= 2025)
        {
            return "net8.0-windows";
        }

        if (version >= 2021)
        {
            return "net48";
        }

        return "net47";
    }

    /// <summary>
    /// If SourceDirectory/&lt;version&gt; exists, the whole folder is copied as is, without the
    /// allow list, NuGet files or runtimes. Otherwise files are picked from the flat
    /// SourceDirectory.
    /// </summary>
    private static void CopyVersionFiles(PackageBuildOptions options, RevitPackageInfo package, string targetDirectory)
    {
        Directory.CreateDirectory(targetDirectory);
        var versionDirectory = Path.Combine(options.SourceDirectory, package.RevitVersion);
        if (Directory.Exists(versionDirectory))
        {
            FileSystemTools.CopyDirectory(versionDirectory, targetDirectory, true);
            return;
        }

        // In flat mode only the main DLL is required; config, deps, runtimeconfig and pdb files
        // are copied when present.
        CopyRequiredFile(options.SourceDirectory, targetDirectory, package.AssemblyName + ".dll");
        CopyOptionalFile(options.SourceDirectory, targetDirectory, package.AssemblyName + ".dll.config");
        CopyOptionalFile(options.SourceDirectory, targetDirectory, package.AssemblyName + ".deps.json");
        CopyOptionalFile(options.SourceDirectory, targetDirectory, package.AssemblyName + ".runtimeconfig.json");

        if (options.IncludePdb)
        {
            CopyOptionalFile(options.SourceDirectory, targetDirectory, package.AssemblyName + ".pdb");
        }

        foreach (var dependency in SharedDependencyAllowList)
        {
            CopyOptionalFile(options.SourceDirectory, targetDirectory, dependency);
        }

        foreach (var dependency in NuGetRuntimeDependencies)
        {
            CopyNuGetRuntimeDependency(dependency, targetDirectory);
        }

        // The runtimes tree is copied only for net8 or net10 targets; net47 and net48 folders
        // never get it.
        var runtimesDirectory = Path.Combine(options.SourceDirectory, "runtimes");
        if (Directory.Exists(runtimesDirectory) &&
            (package.TargetFramework.StartsWith("net8", StringComparison.OrdinalIgnoreCase) ||
             package.TargetFramework.StartsWith("net10", StringComparison.OrdinalIgnoreCase)))
        {
            FileSystemTools.CopyDirectory(runtimesDirectory, Path.Combine(targetDirectory, "runtimes"), true);
        }
    }

    /// <summary>
    /// Throws FileNotFoundException with the full source path instead of skipping.
    /// </summary>
    private static void CopyRequiredFile(string sourceDirectory, string targetDirectory, string fileName)
    {
        var sourcePath = Path.Combine(sourceDirectory, fileName);
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Обязательный файл публикации не найден: " + sourcePath, sourcePath);
        }

        File.Copy(sourcePath, Path.Combine(targetDirectory, fileName), overwrite: true);
    }

    /// <summary>
    /// A missing source file is skipped silently.
    /// </summary>
    private static void CopyOptionalFile(string sourceDirectory, string targetDirectory, string fileName)
    {
        var sourcePath = Path.Combine(sourceDirectory, fileName);
        if (File.Exists(sourcePath))
        {
            File.Copy(sourcePath, Path.Combine(targetDirectory, fileName), overwrite: true);
        }
    }

    /// <summary>
    /// The target name is the file name of the resolved cache path, for example System.Memory.dll.
    /// </summary>
    private static void CopyNuGetRuntimeDependency(NuGetRuntimeDependency dependency, string targetDirectory)
    {
        var sourcePath = dependency.ResolvePath();
        if (!File.Exists(sourcePath))
        {
            throw new FileNotFoundException("Runtime-зависимость NuGet не найдена: " + sourcePath, sourcePath);
        }

        File.Copy(sourcePath, Path.Combine(targetDirectory, Path.GetFileName(sourcePath)), overwrite: true);
    }

    /// <summary>
    /// A null, empty or whitespace updater path means the package has no updater folder. A path
    /// that is given must exist.
    /// </summary>
    private static void CopyUpdaterFiles(PackageBuildOptions options, string targetDirectory)
    {
        if (string.IsNullOrWhiteSpace(options.UpdaterSourceDirectory))
        {
            return;
        }

        if (!Directory.Exists(options.UpdaterSourceDirectory))
        {
            throw new DirectoryNotFoundException("Папка публикации апдейтера не найдена: " + options.UpdaterSourceDirectory);
        }

        Directory.CreateDirectory(targetDirectory);
        FileSystemTools.CopyDirectory(options.UpdaterSourceDirectory, targetDirectory, true);
    }

    /// <summary>
    /// Always runs, even when IsMigrationRelease is false, so BootstrapSourceDirectory must exist
    /// for every build. Each DLL must exist, carry the marker and have the expected file version.
    /// </summary>
    private static void CopyMigrationBootstraps(PackageBuildOptions options, string packageDirectory)
    {
        if (!Directory.Exists(options.BootstrapSourceDirectory))
        {
            throw new DirectoryNotFoundException("Папка migration bootstrap не найдена: " + options.BootstrapSourceDirectory);
        }

        foreach (var revitVersion in options.RevitVersions)
        {
            var fileName = "Zalvovik_" + revitVersion + ".dll";
            var sourcePath = Path.Combine(options.BootstrapSourceDirectory, fileName);
            if (!File.Exists(sourcePath))
            {
                throw new FileNotFoundException("Migration bootstrap не найден: " + sourcePath, sourcePath);
            }

            // The bootstrap has the same name as the plugin DLL (Zalvovik_<version>.dll), so the
            // marker is what tells the minimal bootstrap apart from a full plugin build.
            if (!ContainsBootstrapMarker(sourcePath))
            {
                throw new InvalidDataException("Файл " + sourcePath + " не является минимальным migration bootstrap. Полноценную DLL плагина нельзя публиковать в плоском корне.");
            }

            ValidateAssemblyVersion(sourcePath, options.Version, "Migration bootstrap");
            File.Copy(sourcePath, Path.Combine(packageDirectory, fileName), overwrite: true);
        }
    }

    /// <summary>
    /// FileVersion can be null when the file has no version resource; the message then shows a
    /// placeholder instead of a value.
    /// </summary>
    private static void ValidateAssemblyVersion(string assemblyPath, string expectedVersion, string artifactName)
    {
        var actualVersion = FileVersionInfo.GetVersionInfo(assemblyPath).FileVersion;
        if (!string.Equals(actualVersion, expectedVersion, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                artifactName + " имеет неверную версию: " + assemblyPath + ". " +
                "Ожидалась " + expectedVersion + ", найдена " + (actualVersion ?? "<не указана>") + ".");
        }
    }

    /// <summary>
    /// Searches the raw bytes without parsing metadata. It accepts the marker in one-byte ASCII
    /// form or in two-byte little-endian UTF-16 form.
    /// </summary>
    private static bool ContainsBootstrapMarker(string assemblyPath)
    {
        var content = File.ReadAllBytes(assemblyPath);
        var asciiMarker = Encoding.ASCII.GetBytes("TechnicArchitectMigrationBootstrap");
        var unicodeMarker = Encoding.Unicode.GetBytes("TechnicArchitectMigrationBootstrap");
        return ContainsBytes(content, asciiMarker) || ContainsBytes(content, unicodeMarker);
    }

    /// <summary>
    /// Tries every start offset and compares byte by byte. When content is shorter than marker the
    /// loop does not run and the result is false; the ASCII marker is 34 bytes long and the UTF-16
    /// one is 68.
    /// </summary>
    private static bool ContainsBytes(byte[] content, byte[] marker)
    {
        for (var contentIndex = 0; contentIndex <= content.Length - marker.Length; contentIndex++)
        {
            var matched = true;
            for (var markerIndex = 0; markerIndex < marker.Length; markerIndex++)
            {
                if (content[contentIndex + markerIndex] != marker[markerIndex])
                {
                    matched = false;
                    break;
                }
            }

            if (matched)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// All missing resources are collected first, so a single error lists every one of them.
    /// </summary>
    private static void ValidateWpfResources(RevitPackageInfo package, string pluginDirectory)
    {
        var assemblyPath = Path.Combine(pluginDirectory, package.AssemblyName + ".dll");
        var bamlResources = ReadBamlResourceNames(assemblyPath);
        var missingResources = RequiredWpfBamlResources
            .Where(resource => !bamlResources.Contains(resource))
            .ToArray();

        if (missingResources.Length == 0)
        {
            return;
        }

        throw new InvalidDataException(
            "В сборке " + assemblyPath + " отсутствуют WPF-ресурсы:" + Environment.NewLine +
            string.Join(Environment.NewLine, missingResources.Select(resource => " - " + resource)) + Environment.NewLine +
            "Пакет не будет собран, потому что такая DLL в Revit даст ошибку LoadComponent: отсутствует ресурс, соответствующий URI.");
    }

    /// <summary>
    /// The assembly is loaded from a byte array rather than by path, and only resources ending in
    /// .g.resources are read. BAML keys have backslashes turned into slashes, so
    /// "doors\doorsortwindow.baml" becomes "doors/doorsortwindow.baml".
    /// </summary>
    private static HashSet<string> ReadBamlResourceNames(string assemblyPath)
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var assemblyBytes = File.ReadAllBytes(assemblyPath);
        var assembly = Assembly.Load(assemblyBytes);
        foreach (var resourceName in assembly.GetManifestResourceNames())
        {
            if (!resourceName.EndsWith(".g.resources", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            using var resourceStream = assembly.GetManifestResourceStream(resourceName);
            if (resourceStream is null)
            {
                continue;
            }

            using var reader = new ResourceReader(resourceStream);
            foreach (System.Collections.DictionaryEntry entry in reader)
            {
                if (entry.Key is not string key || !key.EndsWith(".baml", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                result.Add(key.Replace('\\', '/'));
            }
        }

        return result;
    }

    /// <summary>
    /// Writes addins/&lt;version&gt;/&lt;AddinFileName&gt;, with content produced by
    /// AddinManifestBuilder from the package info.
    /// </summary>
    private static void WriteAddin(RevitPackageInfo package, string addinDirectory)
    {
        Directory.CreateDirectory(addinDirectory);
        File.WriteAllText(
            Path.Combine(addinDirectory, package.AddinFileName),
            AddinManifestBuilder.Build(package));
    }

    private static void RemoveForbiddenFiles(string packageDirectory)
    {
        foreach (var filePath in FileSystemTools.EnumerateFilesSorted(packageDirectory))
        {
            if (ForbiddenFileNames.Contains(Path.GetFileName(filePath)))
            {
                File.Delete(filePath);
            }
        }
    }

    /// <summary>
    /// Clearing first keeps repeated calls from adding duplicates. Paths use forward slashes, for
    /// example plugin/2024/Zalvovik_2024.dll, in the order FileSystemTools.EnumerateFilesSorted
    /// returns them.
    /// </summary>
    private static void FillFileEntries(ReleaseManifest manifest, string packageDirectory)
    {
        manifest.Files.Clear();
        foreach (var filePath in FileSystemTools.EnumerateFilesSorted(packageDirectory))
        {
            manifest.Files.Add(new PackageFileEntry
            {
                RelativePath = Path.GetRelativePath(packageDirectory, filePath).Replace('\\', '/'),
                Sha256 = HashService.ComputeSha256(filePath),
                SizeBytes = new FileInfo(filePath).Length
            });
        }
    }

    private static void WriteLastXml(ReleaseManifest manifest, string path, string publicBaseUrl)
    {
        // Trailing slashes are dropped, so "base/" and "base" both give "base/ZalvovikAppSource.zip".
        var trimmedBaseUrl = publicBaseUrl.TrimEnd('/');
        // The raw string literal removes the indentation of its closing quotes from every line.
        // The changelog always points to log.htm, and mandatory is always false.
        var content = $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <item>
          <version>{manifest.Version}</version>
          <url>{trimmedBaseUrl}/{manifest.PackageFileName}</url>
          <changelog>{trimmedBaseUrl}/log.htm</changelog>
          <mandatory>false</mandatory>
        </item>
        """;
        File.WriteAllText(path, content);
    }

    /// <summary>
    /// Each line is "&lt;hash&gt;  &lt;path&gt;" with two spaces. The zip comes first, then every
    /// package file in manifest order.
    /// </summary>
    private static void WriteChecksums(string releaseDirectory, ReleaseManifest manifest)
    {
        var lines = new List<string>
        {
            manifest.PackageSha256 + "  " + manifest.PackageFileName
        };

        foreach (var file in manifest.Files)
        {
            lines.Add(file.Sha256 + "  " + file.RelativePath);
        }

        File.WriteAllLines(Path.Combine(releaseDirectory, "checksums.sha256"), lines);
    }
}
