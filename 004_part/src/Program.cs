/// <summary>
/// Внешний runner self-update'а. Запускается уже из подготовленной папки _update_staging.
/// Текущий zalvovik-updater.exe не пытается заменить сам себя, а завершает работу и ждёт runner.
/// </summary>
internal class Program
{
    /// <summary>
    /// Точка входа runner-процесса.
    /// </summary>
    private static int Main(string[] args)
    {
        // Any failure, including argument errors from parsing, ends with exit code 1 and a
        // timestamped line on stderr.
        try
        {
            UpdaterFileReplacer.Replace(RunnerOptions.Parse(args));
            return 0;
        }
        catch (Exception exception)
        {
            string text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {exception}";
            Console.Error.WriteLine(text);
            // Parse may have thrown before finishing, so the log path is found by a separate
            // lenient scan.
            string? text2 = RunnerOptions.TryGetLogPath(args);
            if (!string.IsNullOrWhiteSpace(text2))
            {
                // A null directory name falls back to the application folder.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(text2)) ?? AppContext.BaseDirectory);
                File.AppendAllText(text2, text + Environment.NewLine);
            }
            return 1;
        }
    }
}
