/*
 * Binds the view model, lets it close the window through CloseWindow, and sets Revit's main window
 * as owner.
 */
using System.Windows;
using System.Windows.Interop;

namespace WallsInRoom
{
    public partial class WallsInRoomWindow : Window
    {
        public WallsInRoomWindow(WallsInRoomViewModel viewModel, nint revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;

            viewModel.CloseWindow = () => Close();

            new WindowInteropHelper(this).Owner = revitHandle;
        }
    }
}
