using System;
using System.Windows;
using System.Windows.Interop;

namespace assign
{
    public partial class AssignWindow : Window
    {
        public AssignWindow(AssignViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            // DialogResult can only be set on a window opened with ShowDialog.
            viewModel.CloseWindow = accepted =>
            {
                DialogResult = accepted;
                Close();
            };
            // Owning the dialog by the Revit main window keeps it above Revit.
            new WindowInteropHelper(this).Owner = revitHandle;
        }
    }
}
