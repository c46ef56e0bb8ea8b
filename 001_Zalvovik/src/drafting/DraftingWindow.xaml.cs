/*
 * Hosts the drafting dialog. It binds the view model, makes the view model's CloseWindow set
 * DialogResult and close this window, and sets Revit's main window as owner. It restores the saved
 * size and position from DraftingWindowSettings, and writes them back on every close.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Zalvovik.FloorsDraft;

namespace drafting
{
    public partial class DraftingWindow : Window
    {
        public DraftingWindow(DraftingViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.CloseWindow = accepted =>
            {
                // DialogResult becomes the return value of ShowDialog in Command, which does not
                // read it.
                DialogResult = accepted;
                Close();
            };
            // Making the Revit main window the owner through its handle keeps this WPF window tied
            // to Revit's window.
            new WindowInteropHelper(this).Owner = revitHandle;

            // Each dimension is restored only when its saved value is positive, so an unset zero
            // keeps the size defined in XAML.
            if (DraftingWindowSettings.Default.FormSize.Width > 0)
            {
                Width = DraftingWindowSettings.Default.FormSize.Width;
            }

            if (DraftingWindowSettings.Default.FormSize.Height > 0)
            {
                Height = DraftingWindowSettings.Default.FormSize.Height;
            }

            // The saved position is used when either coordinate is positive. A point saved at
            // (-1200, 50) is restored, while (0, 0) keeps the XAML startup location.
            if (DraftingWindowSettings.Default.FormLocation.X > 0 || DraftingWindowSettings.Default.FormLocation.Y > 0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = DraftingWindowSettings.Default.FormLocation.X;
                Top = DraftingWindowSettings.Default.FormLocation.Y;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Size and position are truncated to whole numbers and saved after every close,
            // whether accepted or cancelled.
            DraftingWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            DraftingWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            DraftingWindowSettings.Default.Save();
            base.OnClosed(e);
        }
    }
}
