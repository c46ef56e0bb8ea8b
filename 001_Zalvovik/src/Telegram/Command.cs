/*
 * Opens a fixed web address through the shell, so the system's default handler opens it, and
 * reports success without reading or changing the Revit document.
 */
using System.Diagnostics;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace Telegram;

[Transaction(TransactionMode.Manual)]
public class Command : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string? message, ElementSet elements)
    {
        Process.Start(new ProcessStartInfo
        {
            FileName = "http://t.me/plugin_channel_example",
            UseShellExecute = true
        });

        return Result.Succeeded;
    }
}
