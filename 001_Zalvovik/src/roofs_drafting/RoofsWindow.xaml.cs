/*
 * Binds the window to RoofsViewModel and lets the view model close it with a dialog result through
 * CloseWindow. The window is owned by the Revit main window, and its size and position are
 * restored from RoofsWindowSettings and saved again on close.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Zalvovik.RoofsDraft;

namespace roofs_drafting
{
    public partial class RoofsWindow : Window
    {
        public RoofsWindow(RoofsViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.CloseWindow = accepted =>
            {
                // Setting DialogResult only works when the window was opened with ShowDialog, and
                // the caller receives true for Run and false for Cancel.
                DialogResult = accepted;
                Close();
            };
            new WindowInteropHelper(this).Owner = revitHandle;

            if (RoofsWindowSettings.Default.FormSize.Width > 0)
            {
                Width = RoofsWindowSettings.Default.FormSize.Width;
            }

            if (RoofsWindowSettings.Default.FormSize.Height > 0)
            {
                Height = RoofsWindowSettings.Default.FormSize.Height;
            }

            // A saved point of (0,0) counts as "no saved position", so a window last closed
            // exactly there also opens at the default location.
            if (RoofsWindowSettings.Default.FormLocation.X > 0 || RoofsWindowSettings.Default.FormLocation.Y > 0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = RoofsWindowSettings.Default.FormLocation.X;
                Top = RoofsWindowSettings.Default.FormLocation.Y;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The casts truncate fractional sizes, and the values are saved on every close,
            // including Cancel.
            RoofsWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            RoofsWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            RoofsWindowSettings.Default.Save();
            base.OnClosed(e);
        }
    }
}
