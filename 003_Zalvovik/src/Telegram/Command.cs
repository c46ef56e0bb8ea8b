/*
 * When Revit runs the external command, opens a fixed web address through the shell's default
 * handler and reports success without touching the document.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Diagnostics;

namespace Telegram
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            Process.Start(new ProcessStartInfo("http://t.me/product_news"){ UseShellExecute = true });

            return Result.Succeeded;
        }
    }
}
