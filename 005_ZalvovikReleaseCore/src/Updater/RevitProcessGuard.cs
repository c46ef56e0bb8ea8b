/*
 * Reports whether any local process named Revit is running.
 */
using System.Diagnostics;

namespace Zalvovik.Release.Core.Updater;

public static class RevitProcessGuard
{
    public static bool IsRevitRunning()
        => Process.GetProcessesByName("Revit").Any();
}
