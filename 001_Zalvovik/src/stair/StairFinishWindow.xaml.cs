/*
 * Binds the dialog to its view model, lets the view model close it with a DialogResult through
 * CloseWindow, and parents it to the Revit main window.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace stair
{
    public partial class StairFinishWindow
    {
        public StairFinishWindow(StairFinishViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.CloseWindow = accepted =>
            {
                DialogResult = accepted;
                Close();
            };

            new WindowInteropHelper(this).Owner = revitHandle;
        }
    }
}
