/*
 * Hosts the wall-finish view model in a window owned by the Revit main window, and remembers the
 * window's size and position between sessions in application settings.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace wall_finish
{
    public partial class WallFinishWindow : Window
    {
        public WallFinishWindow(WallFinishViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            // The view model closes the window through this callback. Setting DialogResult needs
            // the window to have been opened with ShowDialog, and the value becomes the caller's
            // result.
            viewModel.CloseWindow = accepted =>
            {
                DialogResult = accepted;
                Close();
            };

            new WindowInteropHelper(this).Owner = revitHandle;
            RestoreGeometry();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Size and position are truncated to whole numbers before saving.
            Zalvovik.FinishWalls.WallFinishWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            Zalvovik.FinishWalls.WallFinishWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            Zalvovik.FinishWalls.WallFinishWindowSettings.Default.Save();
            base.OnClosed(e);
        }

        /// <summary>
        /// Stored sizes are applied only when positive, and the location only when X or Y is
        /// positive, so the default zero point keeps the window's default placement.
        /// </summary>
        private void RestoreGeometry()
        {
            if (Zalvovik.FinishWalls.WallFinishWindowSettings.Default.FormSize.Width > 0)
            {
                Width = Zalvovik.FinishWalls.WallFinishWindowSettings.Default.FormSize.Width;
            }

            if (Zalvovik.FinishWalls.WallFinishWindowSettings.Default.FormSize.Height > 0)
            {
                Height = Zalvovik.FinishWalls.WallFinishWindowSettings.Default.FormSize.Height;
            }

            if (Zalvovik.FinishWalls.WallFinishWindowSettings.Default.FormLocation.X > 0 ||
                Zalvovik.FinishWalls.WallFinishWindowSettings.Default.FormLocation.Y > 0)
            {
                Left = Zalvovik.FinishWalls.WallFinishWindowSettings.Default.FormLocation.X;
                Top = Zalvovik.FinishWalls.WallFinishWindowSettings.Default.FormLocation.Y;
            }
        }
    }
}
