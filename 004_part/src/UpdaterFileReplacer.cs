using System.Diagnostics;

/// <summary>
/// Копирует подготовленные файлы updater'а поверх текущей папки updater.
/// </summary>
internal static class UpdaterFileReplacer
{
    /// <summary>
    /// Выполняет безопасную замену файлов updater'а после его завершения.
    /// </summary>
    public static void Replace(RunnerOptions options)
    {
        // Relative arguments resolve against the current working directory, not the runner's
        // folder.
        string fullPath = Path.GetFullPath(options.SourceDirectory);
        string fullPath2 = Path.GetFullPath(options.TargetDirectory);
        // Без подготовленного набора файлов завершать работу небезопасно.
        if (!Directory.Exists(fullPath))
        {
            throw new DirectoryNotFoundException("Папка нового апдейтера не найдена: " + fullPath);
        }
        // Внешний runner стартует до выхода основного updater, поэтому сначала ждём завершения родителя.
        WaitForProcessExit(options.WaitProcessId);
        Directory.CreateDirectory(fullPath2);
        // The timestamp is UTC to the second. Two runs in the same second share one folder, and
        // the later copies overwrite the earlier ones.
        string backupDirectory = Path.Combine(fullPath2, "_backup", $"self-update-{DateTime.UtcNow:yyyyMMdd-HHmmss}");
        // Перед заменой сохраняем текущий бинарный состав updater в резервную папку.
        BackupExistingUpdater(fullPath2, backupDirectory);
        CopyDirectory(fullPath, fullPath2, options.LogPath);
        WriteLog(options.LogPath, "Updater self-update completed. Source: " + fullPath + "; Target: " + fullPath2);
    }

    /// <summary>
    /// Ждёт завершения родительского процесса updater перед копированием файлов.
    /// </summary>
    private static void WaitForProcessExit(int? processId)
    {
        // Когда родитель уже ушёл или надолго остался в процессах, self-update не должен зависать.
        if (!processId.HasValue || processId.GetValueOrDefault() <= 0)
        {
            return;
        }
        try
        {
            using Process process = Process.GetProcessById(processId.Value);
            // After 60 s the wait just returns false, and copying goes ahead even if the parent
            // still runs.
            process.WaitForExit(TimeSpan.FromSeconds(60.0));
        }
        catch (ArgumentException)
        {
        }
    }

    /// <summary>
    /// Копирует верхнеуровневые файлы текущей updater-папки в backup перед заменой.
    /// </summary>
    private static void BackupExistingUpdater(string target, string backupDirectory)
    {
        if (!Directory.Exists(target))
        {
            return;
        }
        // Only top-level files are backed up. Subfolders, including _backup itself, are not.
        foreach (string sourceFile in Directory.EnumerateFiles(target, "*", SearchOption.TopDirectoryOnly))
        {
            // The backup folder is created only when there is at least one file to copy.
            Directory.CreateDirectory(backupDirectory);
            File.Copy(sourceFile, Path.Combine(backupDirectory, Path.GetFileName(sourceFile)), overwrite: true);
        }
    }

    /// <summary>
    /// Рекурсивно копирует файлы updater, пропуская локальную папку Data рабочего места.
    /// </summary>
    private static void CopyDirectory(string source, string target, string? logPath)
    {
        foreach (string text in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string relativePath = Path.GetRelativePath(source, text);
            // Локальная data не часть дистрибутива updater и не должна затираться из staging.
            if (relativePath.StartsWith("Data" + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string text2 = Path.Combine(target, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(text2) ?? target);
            // Up to 5 attempts, 500 ms apart. The fifth IOException propagates and stops the run,
            // leaving the files copied so far already replaced.
            for (int i = 1; i <= 5; i++)
            {
                try
                {
                    File.Copy(text, text2, overwrite: true);
                    break;
                }
                catch (IOException) when (i < 5)
                {
                    Thread.Sleep(500);
                }
            }
            WriteLog(logPath, "Copied: " + relativePath);
        }
    }

    /// <summary>
    /// Пишет диагностическую строку в runner-лог, если путь задан.
    /// </summary>
    private static void WriteLog(string? logPath, string message)
    {
        if (!string.IsNullOrWhiteSpace(logPath))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(logPath)) ?? AppContext.BaseDirectory);
            File.AppendAllText(logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }
    }
}
