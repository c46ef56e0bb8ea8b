/*
 * Hosts AboutViewModel, lets its close command shut this window through CloseWindow, and makes the
 * Revit main window the owner so the dialog stays attached to it.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Autodesk.Revit.UI;

namespace Zalvovik.DataHelpTelegramm
{
    public partial class AboutWindow : Window
    {
        public AboutWindow(AboutViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.CloseWindow = Close;

            new WindowInteropHelper(this).Owner = revitHandle;
        }
    }
}
