/*
 * Hosts RoofsViewModel as a dialog owned by the Revit main window. The view model's close callback
 * is turned into the dialog result. The window restores its saved size and position on opening and
 * saves them again on every close.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using Core.Mvvm;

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
                // DialogResult tells the code that called ShowDialog whether Run succeeded (true)
                // or was cancelled (false).
                DialogResult = accepted;
                Close();
            };

            new WindowInteropHelper(this).Owner = revitHandle;

            // A stored width or height of 0 means nothing was saved, and each dimension is applied
            // on its own.
            if (Zalvovik.RoofsDraft.RoofsWindowSettings.Default.FormSize.Width > 0)
            {
                Width = Zalvovik.RoofsDraft.RoofsWindowSettings.Default.FormSize.Width;
            }

            if (Zalvovik.RoofsDraft.RoofsWindowSettings.Default.FormSize.Height > 0)
            {
                Height = Zalvovik.RoofsDraft.RoofsWindowSettings.Default.FormSize.Height;
            }

            // The saved position is applied if either coordinate is positive. (0,0) is treated as
            // unset, while (-5,100) is applied with Left at -5.
            if (Zalvovik.RoofsDraft.RoofsWindowSettings.Default.FormLocation.X > 0 ||
                Zalvovik.RoofsDraft.RoofsWindowSettings.Default.FormLocation.Y > 0)
            {
                Left = Zalvovik.RoofsDraft.RoofsWindowSettings.Default.FormLocation.X;
                Top = Zalvovik.RoofsDraft.RoofsWindowSettings.Default.FormLocation.Y;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The size and position are truncated to whole pixels and saved on every close,
            // including a cancel.
            Zalvovik.RoofsDraft.RoofsWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            Zalvovik.RoofsDraft.RoofsWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            Zalvovik.RoofsDraft.RoofsWindowSettings.Default.Save();

            base.OnClosed(e);
        }
    }
}
