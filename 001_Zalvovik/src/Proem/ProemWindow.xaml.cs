/*
 * Binds the dialog to ProemViewModel, lets the view model close it through CloseWindow, and makes
 * the Revit main window its owner.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Proem
{
    public partial class ProemWindow : Window
    {
        public ProemWindow(ProemViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.CloseWindow = () => Close();
            new WindowInteropHelper(this).Owner = revitHandle;
        }
    }
}
