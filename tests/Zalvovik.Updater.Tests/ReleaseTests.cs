/*
 * Builds a release from the compiled add-in and migration bootstrap, and checks that it
 * round-trips through the updater CLI and that the package builder rejects bad inputs. Options
 * copies the add-in build into a per-year source folder and the bootstrap into its own folder,
 * under a fresh GUID-named directory. Each call therefore gets inputs of its own, while all calls
 * share one release output folder. ReleasePackageBuilder.Build writes the manifest and the package
 * under OutputDirectory, which a loopback server then serves.
 */
using System.Reflection;
using Zalvovik.Release.Core;
using Zalvovik.Release.Core.Publisher;

namespace Zalvovik.Updater.Tests;

public class ReleaseTests
{
    /// <summary>
    /// These are the net48 output folders of the built projects; the tests copy from them, so both
    /// projects must be built beforehand.
    /// </summary>
    private static readonly string AddIn = Repo.Output("001_Zalvovik", "net48");
    private static readonly string Bootstrap = Path.Combine(Repo.Output("007_ZalvovikMigrationBootstrap", "net48"), "Zalvovik_2024.dll");

    [Fact]
    public void TheBuiltAddInAndBootstrap_MakeARelease_ThatTheCliDownloadsAndInstalls()
    {
        var dir = Repo.TempDir();
        var options = Options(dir, AddIn, Bootstrap);

        new ReleasePackageBuilder().Build(options);

        using var server = new LoopbackServer(options.OutputDirectory);
        var update = Path.Combine(dir, "update");
        // The manifest is fetched from a folder named after the version, matching the last part of
        // PublicBaseUrl.
        Assert.Equal(0, Repo.Cli("download", "--url", server.Url + "/16.0.0.30/release-manifest.json", "--out", update).Code);
        var appData = Path.Combine(dir, "AppData");
        var install = Repo.Cli("install", "--manifest", Path.Combine(update, "release-manifest.json"),
            "--package", Path.Combine(update, "ZalvovikAppSource.zip"), "--appdata", appData);
        Assert.Equal(0, install.Code);

        var state = Repo.Cli("state", "--appdata", appData).Out;
        Assert.Contains("Версия: 16.0.0.30", state);
        var installed = Path.Combine(appData, "FensaTor", "2024", "Zalvovik_2024.dll");
        Assert.Contains("2024: " + installed, state);
        // What About falls back to when the install folder holds no state of its own.
        Assert.Equal("16.0.0.30", AssemblyName.GetAssemblyName(installed).Version.ToString());
    }

    [Fact]
    public void AnAddInWithoutItsWindows_OrABootstrapWithoutTheMarker_IsRefused()
    {
        var dir = Repo.TempDir();
        var noWindows = Path.Combine(dir, "no-windows");
        Directory.CreateDirectory(noWindows);
        // Used as the add-in, the bootstrap DLL alone lacks the add-in's WPF resources, so the
        // resource check fails and names a missing window resource.
        File.Copy(Bootstrap, Path.Combine(noWindows, "Zalvovik_2024.dll"));
        var fullAddIn = Path.Combine(AddIn, "Zalvovik_2024.dll");

        var missing = Assert.Throws<InvalidDataException>(() => new ReleasePackageBuilder().Build(Options(dir, noWindows, Bootstrap)));
        // Used as the bootstrap, the full add-in fails the marker check.
        var unmarked = Assert.Throws<InvalidDataException>(() => new ReleasePackageBuilder().Build(Options(dir, AddIn, fullAddIn)));

        Assert.Contains("отсутствуют WPF-ресурсы", missing.Message);
        Assert.Contains("doors/doorsortwindow.baml", missing.Message);
        Assert.Contains("не является минимальным migration bootstrap", unmarked.Message);
    }

    /// <summary>Lays out the add-in build as the per-version folder 2024/ and the bootstrap in its own folder.</summary>
    private static PackageBuildOptions Options(string dir, string addIn, string bootstrap)
    {
        // The fresh GUID folder keeps two Options calls within one test from clashing, since
        // CopyDirectory is told not to overwrite.
        var name = Guid.NewGuid().ToString("N");
        var source = Path.Combine(dir, name, "source");
        FileSystemTools.CopyDirectory(addIn, Path.Combine(source, "2024"), overwrite: false);
        var bootstraps = Path.Combine(dir, name, "bootstrap");
        Directory.CreateDirectory(bootstraps);
        File.Copy(bootstrap, Path.Combine(bootstraps, "Zalvovik_2024.dll"));
        return new PackageBuildOptions
        {
            SourceDirectory = source,
            BootstrapSourceDirectory = bootstraps,
            OutputDirectory = Path.Combine(dir, "release"),
            RevitVersions = ["2024"],
            PublicBaseUrl = "http://127.0.0.1/16.0.0.30"
        };
    }
}
