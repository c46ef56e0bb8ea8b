using System;
using Core.Diagnostics;

namespace razvertki
{
    /// <summary>
    /// Diagnostic trace of the room developments dialog, appended to the add-in's "Razvertki" log.
    /// Like the log itself it never throws.
    /// </summary>
    internal static class RazvertkiTrace
    {
        private const string ModuleName = "Razvertki";

        public static void Write(string message) => PluginLog.Append(ModuleName, message);

        public static void WriteException(string message, Exception exception) => PluginLog.Append(ModuleName, message + Environment.NewLine + exception);
    }
}
