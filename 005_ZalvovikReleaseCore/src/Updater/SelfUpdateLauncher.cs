/*
 * Starts the updater runner bundled in an update package as a separate, windowless process. The
 * runner copies its payload into UpdaterRoot after waiting for the current process, identified by
 * its process id, to exit. It returns false, starting nothing, when the payload folder or the
 * runner executable is missing. It does not wait for the runner. It returns true once
 * Process.Start has been called, and a failing start throws instead.
 */
using System.Diagnostics;

namespace Zalvovik.Release.Core.Updater;

public static class SelfUpdateLauncher
{
    public static bool TryLaunch(string updaterPayloadDirectory, ReleasePaths paths, string version)
    {
        if (!Directory.Exists(updaterPayloadDirectory))
            return false;

        var launcher = Path.Combine(updaterPayloadDirectory, "Zalvovik.Updater.Runner.exe");
        if (!File.Exists(launcher))
            return false;

        Directory.CreateDirectory(paths.UpdaterRoot);
        Directory.CreateDirectory(paths.LogsRoot);
        // The log goes to the plugin's _logs folder and is named with the version and the UTC time
        // to the second.
        var logPath = Path.Combine(
            paths.LogsRoot,
            $"updater-self-update-{version}-{DateTime.UtcNow:yyyyMMdd-HHmmss}.log");

        var startInfo = new ProcessStartInfo
        {
            FileName = launcher,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = updaterPayloadDirectory
        };
        startInfo.ArgumentList.Add("--source");
        startInfo.ArgumentList.Add(updaterPayloadDirectory);
        startInfo.ArgumentList.Add("--target");
        startInfo.ArgumentList.Add(paths.UpdaterRoot);
        startInfo.ArgumentList.Add("--wait-process");
        // The runner gets this process's id so it can wait for its exit before touching files.
        startInfo.ArgumentList.Add(Environment.ProcessId.ToString());
        startInfo.ArgumentList.Add("--log");
        startInfo.ArgumentList.Add(logPath);

        Process.Start(startInfo);
        return true;
    }
}
