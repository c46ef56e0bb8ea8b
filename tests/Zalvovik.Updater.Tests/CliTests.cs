/*
 * Runs the updater command-line tool as a separate process through Repo.Cli and checks its exit
 * code, stdout and stderr for each command. download fetches a manifest and a package from a
 * loopback HTTP server and compares the SHA256. install checks the same hash, puts the add-in into
 * a per-year folder, writes the .addin manifest and install-state.json, and backs up the previous
 * version. state reports what is installed. In the error cases shown, the tool exits with 1,
 * writes only to stderr and leaves stdout empty. Release folders are made by ReleaseFolder.Make
 * for a given version string.
 */
namespace Zalvovik.Updater.Tests;

public class CliTests
{
    [Fact]
    public void Download_FetchesManifestAndPackageFromTheServer_AndRefusesAWrongHash()
    {
        var dir = Repo.TempDir();
        // The server root is srv, so the release in srv/nv is reached under /nv/.
        var release = ReleaseFolder.Make(Path.Combine(dir, "srv", "nv"), "16.0.0.31");
        using var server = new LoopbackServer(Path.Combine(dir, "srv"));
        var output = Path.Combine(dir, "out");

        var ok = Repo.Cli("download", "--url", server.Url + "/nv/release-manifest.json", "--out", output);

        Assert.Equal(0, ok.Code);
        Assert.Contains("Скачана версия 16.0.0.31.", ok.Out);
        Assert.Equal(File.ReadAllBytes(Path.Combine(release, "ZalvovikAppSource.zip")),
            File.ReadAllBytes(Path.Combine(output, "ZalvovikAppSource.zip")));
        Assert.True(File.Exists(Path.Combine(output, "release-manifest.json")));

        // Appending to the served zip after its manifest was written changes its hash, so the
        // second download must exit with 1.
        File.AppendAllText(Path.Combine(release, "ZalvovikAppSource.zip"), "tampered");
        var bad = Repo.Cli("download", "--url", server.Url + "/nv/release-manifest.json", "--out", output);

        Assert.Equal(1, bad.Code);
        Assert.Contains("SHA256 не совпал", bad.Err);
    }

    [Fact]
    public void Download_ReportsAManifestTheServerDoesNotHave()
    {
        var dir = Repo.TempDir();
        // An empty folder is served, so the manifest URL finds nothing.
        using var server = new LoopbackServer(dir);

        var result = Repo.Cli("download", "--url", server.Url + "/nv/release-manifest.json", "--out", Path.Combine(dir, "out"));

        Assert.Equal(1, result.Code);
        Assert.Contains("не найден файл release-manifest.json", result.Err);
    }

    [Fact]
    public void Install_PutsThePluginInPlace_WritesAddinAndState_AndBacksUpThePreviousVersion()
    {
        var dir = Repo.TempDir();
        var appData = Path.Combine(dir, "AppData");
        var first = ReleaseFolder.Make(Path.Combine(dir, "r1"), "16.0.0.30");
        var second = ReleaseFolder.Make(Path.Combine(dir, "r2"), "16.0.0.31");

        // Before any install, state reports that nothing is installed yet.
        Assert.Contains("Установленное состояние пока не найдено.", Repo.Cli("state", "--appdata", appData).Out);

        Assert.Equal(0, Install(first, appData).Code);
        var result = Install(second, appData);

        Assert.Equal(0, result.Code);
        Assert.Contains("Установлена версия 16.0.0.31, канал stable.", result.Out);
        var plugin = Path.Combine(appData, "FensaTor", "2024", "Zalvovik_2024.dll");
        Assert.Equal("add-in 16.0.0.31", File.ReadAllText(plugin));
        var addin = File.ReadAllText(Path.Combine(appData, "Autodesk", "Revit", "Addins", "2024", "!!!Zalvovik2024.addin"));
        Assert.Contains(@"FensaTor\2024\Zalvovik_2024.dll", addin);
        Assert.Contains("<FullClassName>Zalvovik.Zalvovik</FullClassName>", addin);
        Assert.True(File.Exists(Path.Combine(appData, "FensaTor", "install-state.json")));
        // The backup folder is named after the incoming version plus a suffix, and it mirrors the
        // install root's layout with the old DLL inside.
        var backup = Directory.GetDirectories(Path.Combine(appData, "FensaTor", "_backup"), "update-16.0.0.31-*").Single();
        Assert.Equal("add-in 16.0.0.30", File.ReadAllText(Path.Combine(backup, "FensaTor", "2024", "Zalvovik_2024.dll")));

        var state = Repo.Cli("state", "--appdata", appData);
        Assert.Contains("Версия: 16.0.0.31", state.Out);
        Assert.Contains("2024: " + plugin, state.Out);

        var backups = Directory.GetDirectories(Path.Combine(appData, "FensaTor", "_backup")).Length;
        // With --no-backup, reinstalling the older release adds no backup folder, so the count
        // stays the same.
        Assert.Equal(0, Install(first, appData, "--no-backup").Code);
        Assert.Equal(backups, Directory.GetDirectories(Path.Combine(appData, "FensaTor", "_backup")).Length);
    }

    [Fact]
    public void Install_RefusesAPackageThatDoesNotMatchItsManifest()
    {
        var dir = Repo.TempDir();
        var release = ReleaseFolder.Make(Path.Combine(dir, "r"), "16.0.0.31");
        // A single appended byte is enough to break the hash.
        File.AppendAllText(Path.Combine(release, "ZalvovikAppSource.zip"), "x");

        var result = Install(release, Path.Combine(dir, "AppData"));

        Assert.Equal(1, result.Code);
        Assert.Contains("SHA256 не совпал", result.Err);
        // A failed check writes nothing: the install root is never created.
        Assert.False(Directory.Exists(Path.Combine(dir, "AppData", "FensaTor")));
    }

    [Fact]
    public void Install_OfAPackageCarryingTheUpdater_StartsTheRunner_WhichReplacesTheUpdaterFiles()
    {
        var dir = Repo.TempDir();
        var appData = Path.Combine(dir, "AppData");
        var updaterRoot = Path.Combine(appData, "ZalvovikUpdater");
        Directory.CreateDirectory(Path.Combine(updaterRoot, "Data"));
        File.WriteAllText(Path.Combine(updaterRoot, "Zalvovik.Updater.App.exe"), "old updater");
        // AddRunner gives the release a new updater to carry, which the runner then installs over
        // the old one.
        var release = ReleaseFolder.Make(Path.Combine(dir, "r"), "16.0.0.31", ReleaseFolder.AddRunner);

        // The runner inherits the CLI's output, so Run returns once the runner has finished too.
        var result = Install(release, appData);

        Assert.Equal(0, result.Code);
        // The updater executable now has the new content, and the old one is kept in a self-update
        // backup under the updater root.
        Assert.Equal("new updater", File.ReadAllText(Path.Combine(updaterRoot, "Zalvovik.Updater.App.exe")));
        var backup = Directory.GetDirectories(Path.Combine(updaterRoot, "_backup"), "self-update-*").Single();
        Assert.Equal("old updater", File.ReadAllText(Path.Combine(backup, "Zalvovik.Updater.App.exe")));
        // The self-update log goes to the add-in root's _logs folder, and its file name contains
        // the incoming version.
        var log = Directory.GetFiles(Path.Combine(appData, "FensaTor", "_logs"), "updater-self-update-16.0.0.31-*.log").Single();
        Assert.Contains("Updater self-update completed.", File.ReadAllText(log));
    }

    /// <summary>
    /// The empty InlineData passes an empty array, so calling with no arguments at all must also
    /// print help.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("--help")]
    [InlineData("install", "-h")]
    public void Help_IsPrintedForNoArgumentsAndTheHelpSwitches(params string[] args)
    {
        var result = Repo.Cli(args);

        Assert.Equal(0, result.Code);
        Assert.Contains("Команды:", result.Out);
    }

    [Theory]
    [InlineData("Неизвестная команда updater: publish", "publish")]
    [InlineData("Неизвестный параметр install: --force", "install", "--force")]
    [InlineData("Неизвестный параметр download: --appdata", "download", "--appdata", "x")]
    [InlineData("Для параметра --manifest не указано значение.", "install", "--manifest")]
    public void Errors_EndWithExitCodeOneAndTheMessageOnStderr(string message, params string[] args)
    {
        var result = Repo.Cli(args);

        Assert.Equal(1, result.Code);
        Assert.Equal(message, result.Err.Trim());
        Assert.Equal("", result.Out);
    }

    /// <summary>
    /// Builds the install call from the fixed file names in a release folder; the collection
    /// expression appends any extra flags at the end.
    /// </summary>
    private static (int Code, string Out, string Err) Install(string release, string appData, params string[] extra)
        => Repo.Cli(["install", "--manifest", Path.Combine(release, "release-manifest.json"),
            "--package", Path.Combine(release, "ZalvovikAppSource.zip"), "--appdata", appData, .. extra]);
}
