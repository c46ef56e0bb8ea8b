/*
 * Returns the Revit main window handle, or the current process's main window handle when no
 * application is given or Revit reports a zero handle.
 */
using System.Diagnostics;
using Autodesk.Revit.UI;

namespace Core
{
    internal static class RevitWindowHandleHelper
    {
        public static System.IntPtr GetMainWindowHandle(UIApplication uiApp)
        {
            var handle = uiApp == null ? System.IntPtr.Zero : uiApp.MainWindowHandle;
            if (handle != System.IntPtr.Zero)
            {
                return handle;
            }

            return Process.GetCurrentProcess().MainWindowHandle;
        }
    }
}
