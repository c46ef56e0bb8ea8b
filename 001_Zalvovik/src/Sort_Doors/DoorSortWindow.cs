/*
 * Shows the door sorting dialog over the Revit main window and keeps its size and position in user
 * settings. The constructor wires the close callback, sets the owner and restores saved geometry,
 * and closing stores it back.
 */
using System.Windows;
using System.Windows.Interop;

namespace Sort_Doors
{
    public partial class DoorSortWindow : Window
    {
        public DoorSortWindow(DoorSortViewModel viewModel, System.IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Setting DialogResult on a modal window ends ShowDialog with that value.
            viewModel.CloseWindow = accepted =>
            {
                DialogResult = accepted;
                Close();
            };
            new WindowInteropHelper(this).Owner = revitHandle;
            RestoreGeometry();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            // Sizes and positions are truncated to whole units, so a width of 812.7 is stored as
            // 812.
            DoorSortWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            DoorSortWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            DoorSortWindowSettings.Default.Save();
            base.OnClosed(e);
        }

        private void RestoreGeometry()
        {
            if (DoorSortWindowSettings.Default.FormSize.Width > 0)
                Width = DoorSortWindowSettings.Default.FormSize.Width;
            if (DoorSortWindowSettings.Default.FormSize.Height > 0)
                Height = DoorSortWindowSettings.Default.FormSize.Height;
            // The default 0, 0 means nothing was saved, so in that case the position is left as it
            // is.
            if (DoorSortWindowSettings.Default.FormLocation.X > 0 || DoorSortWindowSettings.Default.FormLocation.Y > 0)
            {
                Left = DoorSortWindowSettings.Default.FormLocation.X;
                Top = DoorSortWindowSettings.Default.FormLocation.Y;
            }
        }
    }
}
