/*
 * Writes UTF-8 text logs into a per-user folder under the local application data directory.
 * GetLogPath gives one fixed file per module, while CreateRunLogPath builds a new timestamped name
 * on each call, and both pass names through SanitizeFileName. Append and AppendToPath add a line
 * to a file, usually timestamped, and WriteToPath replaces the whole file. All three go through
 * TryWrite, which holds one shared lock and swallows every exception, so logging never throws into
 * the caller.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Core.Diagnostics;

public static class PluginLog
{
    private const string ProductFolderName = "TechnicArchitect";
    private const string LogsFolderName = "Logs";
    private static readonly object SyncRoot = new();

    public static string RootDirectory =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ProductFolderName,
            LogsFolderName);

    public static string GetLogPath(string moduleName)
    {
        return Path.Combine(RootDirectory, $"{SanitizeFileName(moduleName)}.log");
    }

    public static string CreateRunLogPath(string moduleName, string? contextName = null)
    {
        // Millisecond precision and invariant culture keep names sortable and distinct for calls
        // at least a millisecond apart: module "Export" with context "Level 1" gives "Export_Level
        // 1_" plus this stamp plus ".log".
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
        string safeModuleName = SanitizeFileName(moduleName);
        string safeContextName = string.IsNullOrWhiteSpace(contextName)
            ? string.Empty
            : $"_{SanitizeFileName(contextName)}";

        return Path.Combine(RootDirectory, $"{safeModuleName}{safeContextName}_{timestamp}.log");
    }

    public static void Append(string moduleName, string message, bool includeTimestamp = true)
    {
        string path = GetLogPath(moduleName);
        AppendToPath(path, message, includeTimestamp);
    }

    public static void AppendToPath(string path, string message, bool includeTimestamp = true)
    {
        TryWrite(path, message, append: true, includeTimestamp: includeTimestamp);
    }

    public static void WriteToPath(string path, string message)
    {
        TryWrite(path, message, append: false, includeTimestamp: false);
    }

    private static void TryWrite(string path, string message, bool append, bool includeTimestamp)
    {
        try
        {
            // The static lock only orders writes from threads of this process; other processes
            // writing the same file are not coordinated.
            lock (SyncRoot)
            {
                // The folder is created on every write, so a deleted log folder comes back;
                // GetDirectoryName returns null for a root path, and RootDirectory is created
                // instead.
                Directory.CreateDirectory(Path.GetDirectoryName(path) ?? RootDirectory);
                string content = includeTimestamp
                    ? $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {message}"
                    : message;

                // The newline is added only when missing, so a message that already ends with one
                // does not get a blank line after it.
                if (!content.EndsWith(Environment.NewLine, StringComparison.Ordinal))
                {
                    content += Environment.NewLine;
                }

                if (append)
                {
                    File.AppendAllText(path, content, Encoding.UTF8);
                }
                else
                {
                    File.WriteAllText(path, content, Encoding.UTF8);
                }
            }
        }
        catch
        {
        }
    }

    private static string SanitizeFileName(string value)
    {
        // Blank input becomes the product folder name; otherwise each invalid file-name character
        // turns into an underscore, so "Rooms/Walls" gives "Rooms_Walls".
        string normalized = string.IsNullOrWhiteSpace(value) ? ProductFolderName : value.Trim();
        char[] invalidChars = Path.GetInvalidFileNameChars();
        string sanitized = new(normalized.Select(character => invalidChars.Contains(character) ? '_' : character).ToArray());
        return string.IsNullOrWhiteSpace(sanitized) ? ProductFolderName : sanitized;
    }
}
