/*
 * Code-behind for the progress window: binds the given view model, lets it close the window
 * through CloseWindow, and sets the window's native owner to the passed Revit handle.
 */
using System.Windows;
using System.Windows.Interop;

namespace Core.Progress;

public partial class OperationProgressWindow
{
    public OperationProgressWindow(OperationProgressViewModel viewModel, nint revitHandle)
    {
        InitializeComponent();
        DataContext = viewModel;

        viewModel.CloseWindow = () => Close();

        var owner = new WindowInteropHelper(this)
        {
            Owner = revitHandle
        };
    }
}
