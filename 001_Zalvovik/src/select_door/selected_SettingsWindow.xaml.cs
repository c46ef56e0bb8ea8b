/*
 * Shows the selected-door dialog, owned by the Revit main window and bound to its view model. It
 * saves its size and position to user settings on close and restores them the next time it opens.
 */
using System.Windows;
using System.Windows.Interop;

namespace select_door
{
    public partial class SelectedDoorWindow : Window
    {
        public SelectedDoorWindow(SelectedDoorViewModel viewModel, System.IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.CloseWindow = accepted =>
            {
                DialogResult = accepted;
                Close();
            };
            // Owning the window through the Revit handle keeps it above Revit while it runs
            // modally.
            new WindowInteropHelper(this).Owner = revitHandle;
            RestoreGeometry();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            SelectedDoorWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            SelectedDoorWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            SelectedDoorWindowSettings.Default.Save();
            base.OnClosed(e);
        }

        private void RestoreGeometry()
        {
            if (SelectedDoorWindowSettings.Default.FormSize.Width > 0)
                Width = SelectedDoorWindowSettings.Default.FormSize.Width;
            if (SelectedDoorWindowSettings.Default.FormSize.Height > 0)
                Height = SelectedDoorWindowSettings.Default.FormSize.Height;
            // A location is restored when either coordinate is positive. For example, 0, 150 is
            // restored but the default 0, 0 is not.
            if (SelectedDoorWindowSettings.Default.FormLocation.X > 0 || SelectedDoorWindowSettings.Default.FormLocation.Y > 0)
            {
                // Manual placement makes WPF use the Left and Top set here.
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = SelectedDoorWindowSettings.Default.FormLocation.X;
                Top = SelectedDoorWindowSettings.Default.FormLocation.Y;
            }
        }
    }
}
