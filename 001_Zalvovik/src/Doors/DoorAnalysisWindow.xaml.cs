/*
 * Code-behind for the door analysis dialog. It binds the view model and lets it close the dialog
 * through CloseWindow. It also parents the window to Revit's main window and restores and saves
 * its size and position through DoorAnalysisWindowSettings.
 */
using System.Windows;
using System.Windows.Interop;

namespace Doors
{
    public partial class DoorAnalysisWindow : Window
    {
        public DoorAnalysisWindow(DoorAnalysisViewModel viewModel, nint revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            // The bool becomes DialogResult, which ShowDialog returns to the caller. Setting it
            // requires the window to have been opened with ShowDialog.
            viewModel.CloseWindow = (accepted) =>
            {
                DialogResult = accepted;
                Close();
            };

            WindowInteropHelper helper = new WindowInteropHelper(this);
            // Owning the window through Revit's Win32 handle keeps the dialog above Revit's main
            // window.
            helper.Owner = revitHandle;

            // Runs after InitializeComponent so the saved values override the sizes set in XAML.
            RestoreGeometry();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Width and Height are truncated to int. Geometry is saved on every close, whether
            // accepted or cancelled.
            Doors.DoorAnalysisWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            Doors.DoorAnalysisWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            Doors.DoorAnalysisWindowSettings.Default.Save();

            base.OnClosed(e);
        }

        private void RestoreGeometry()
        {
            if (Doors.DoorAnalysisWindowSettings.Default.FormSize.Width > 0)
            {
                Width = Doors.DoorAnalysisWindowSettings.Default.FormSize.Width;
            }

            if (Doors.DoorAnalysisWindowSettings.Default.FormSize.Height > 0)
            {
                Height = Doors.DoorAnalysisWindowSettings.Default.FormSize.Height;
            }

            // The stored default 0,0 counts as never saved, so the XAML startup location is kept.
            // For example, x=0, y=50 is restored, but exactly 0,0 is not.
            if (Doors.DoorAnalysisWindowSettings.Default.FormLocation.X > 0 ||
                Doors.DoorAnalysisWindowSettings.Default.FormLocation.Y > 0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = Doors.DoorAnalysisWindowSettings.Default.FormLocation.X;
                Top = Doors.DoorAnalysisWindowSettings.Default.FormLocation.Y;
            }
        }
    }
}
