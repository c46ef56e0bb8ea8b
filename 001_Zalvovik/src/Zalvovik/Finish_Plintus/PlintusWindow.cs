/*
 * Hosts the room-count view model in a WPF window owned by the Revit main window and keeps the
 * window's size and position between sessions. The view model's CloseWindow callback sets
 * DialogResult and closes the window. The window must therefore be shown with ShowDialog, because
 * WPF rejects DialogResult otherwise. Geometry is restored in the constructor and saved in
 * OnClosed.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;

namespace Zalvovik.Finish_Plintus
{
    public partial class PlintusWindow : System.Windows.Window
    {
        public PlintusWindow(PlintusViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.CloseWindow = accepted =>
            {
                DialogResult = accepted;
                Close();
            };
            // Making the Revit window the owner keeps this dialog above it and ties it to Revit's
            // lifetime.
            new WindowInteropHelper(this).Owner = revitHandle;
            // Runs after InitializeComponent so the saved values override the sizes set in XAML.
            RestoreGeometry();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The casts truncate WPF's fractional units; for example, a width of 812.6 is saved as
            // 812.
            PlintusWindowSettings.Default.FormSize = new DrawingSize((int)Width, (int)Height);
            PlintusWindowSettings.Default.FormLocation = new DrawingPoint((int)Left, (int)Top);
            PlintusWindowSettings.Default.Save();
            base.OnClosed(e);
        }

        private void RestoreGeometry()
        {
            if (PlintusWindowSettings.Default.FormSize.Width > 0)
                Width = PlintusWindowSettings.Default.FormSize.Width;
            if (PlintusWindowSettings.Default.FormSize.Height > 0)
                Height = PlintusWindowSettings.Default.FormSize.Height;
            // The default (0, 0) means nothing was saved and leaves the XAML position. Position is
            // restored only if a coordinate is positive: (-1200, 300) is restored, but (-5, -5) is
            // not.
            if (PlintusWindowSettings.Default.FormLocation.X > 0 || PlintusWindowSettings.Default.FormLocation.Y > 0)
            {
                Left = PlintusWindowSettings.Default.FormLocation.X;
                Top = PlintusWindowSettings.Default.FormLocation.Y;
            }
        }
    }
}
