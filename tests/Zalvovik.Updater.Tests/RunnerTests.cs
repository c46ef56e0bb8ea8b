/*
 * Runs the updater runner executable in a chosen working directory and checks the file swap it
 * performs and how it fails. A successful run copies every file from --source over --target,
 * except that the target's Data folder keeps its local files. It saves the replaced files in a
 * self-update backup under the target and records each copied file in the --log file. Bad
 * arguments end with exit code 1, and the error goes both to stderr and to the log.
 */
namespace Zalvovik.Updater.Tests;

public class RunnerTests
{
    private static (int Code, string Out, string Err) Runner(string workingDirectory, params string[] args)
        => Repo.Run("004_part", "Zalvovik.Updater.Runner", args, workingDirectory);

    [Fact]
    public void CopiesTheNewFilesOverTheTarget_KeepsData_BacksUpTheOldFiles_AndLogs()
    {
        var dir = Repo.TempDir();
        var source = Path.Combine(dir, "new");
        var target = Path.Combine(dir, "updater");
        Directory.CreateDirectory(Path.Combine(source, "Data"));
        Directory.CreateDirectory(Path.Combine(source, "lib"));
        Directory.CreateDirectory(Path.Combine(target, "Data"));
        File.WriteAllText(Path.Combine(source, "app.exe"), "new");
        File.WriteAllText(Path.Combine(source, "lib", "core.dll"), "new core");
        File.WriteAllText(Path.Combine(source, "Data", "settings.json"), "shipped");
        File.WriteAllText(Path.Combine(target, "app.exe"), "old");
        File.WriteAllText(Path.Combine(target, "Data", "settings.json"), "local");
        var log = Path.Combine(dir, "logs", "runner.log");

        var result = Runner(dir, "--source", source, "--target", target, "--log", log);

        Assert.Equal(0, result.Code);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "app.exe")));
        Assert.Equal("new core", File.ReadAllText(Path.Combine(target, "lib", "core.dll")));
        // Data/settings.json keeps its local content although the source ships a different file,
        // and the log never mentions it.
        Assert.Equal("local", File.ReadAllText(Path.Combine(target, "Data", "settings.json")));
        var backup = Directory.GetDirectories(Path.Combine(target, "_backup"), "self-update-*").Single();
        // The replaced app.exe keeps its old content in the backup.
        Assert.Equal("old", File.ReadAllText(Path.Combine(backup, "app.exe")));
        var logText = File.ReadAllText(log);
        Assert.Contains("Copied: app.exe", logText);
        Assert.DoesNotContain("settings.json", logText);
        Assert.Contains("Updater self-update completed.", logText);
    }

    [Theory]
    [InlineData("Не указана папка --source.", "--target", "t")]
    [InlineData("Папка нового апдейтера не найдена", "--source", "missing", "--target", "t")]
    [InlineData("Неизвестный параметр runner: --force", "--force")]
    [InlineData("Для параметра --wait-process не указано значение.", "--source", "s", "--target", "t", "--wait-process")]
    public void FailsWithExitCodeOne_AndLogsTheError(string message, params string[] args)
    {
        // A bare file name: the log lands in the working directory.
        var dir = Repo.TempDir();

        // --log is placed before the failing arguments, and every case must still write its error
        // to that log as well as to stderr.
        var result = Runner(dir, ["--log", "runner.log", .. args]);

        Assert.Equal(1, result.Code);
        Assert.Contains(message, result.Err);
        Assert.Contains(message, File.ReadAllText(Path.Combine(dir, "runner.log")));
    }
}
