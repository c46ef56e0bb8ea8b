/*
 * Shows the ceiling creator dialog over the Revit main window and maps the view model's
 * CloseWindow(bool) onto DialogResult. It also keeps the window's size and position in
 * CeilingCreatorWindowSettings between sessions, restoring them after construction and saving them
 * whenever the window closes.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Zalvovik.Finish_Ceiling
{
    public partial class CeilingCreatorWindow : Window
    {
        public CeilingCreatorWindow(CeilingCreatorViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Assigning DialogResult works only for a window opened with ShowDialog; otherwise WPF
            // throws InvalidOperationException.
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
            // Saved on every close, including cancel; the double values are truncated, so a width
            // of 812.7 is stored as 812.
            CeilingCreatorWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            CeilingCreatorWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            CeilingCreatorWindowSettings.Default.Save();
            base.OnClosed(e);
        }

        private void RestoreGeometry()
        {
            // The default size of 0, 0 means nothing has been saved yet, so the window's own size
            // stays.
            if (CeilingCreatorWindowSettings.Default.FormSize.Width > 0)
            {
                Width = CeilingCreatorWindowSettings.Default.FormSize.Width;
            }

            if (CeilingCreatorWindowSettings.Default.FormSize.Height > 0)
            {
                Height = CeilingCreatorWindowSettings.Default.FormSize.Height;
            }

            // A saved location with both coordinates at zero or below, such as a window on a
            // monitor at negative coordinates, is not restored, and the normal startup location
            // applies.
            if (CeilingCreatorWindowSettings.Default.FormLocation.X > 0 ||
                CeilingCreatorWindowSettings.Default.FormLocation.Y > 0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = CeilingCreatorWindowSettings.Default.FormLocation.X;
                Top = CeilingCreatorWindowSettings.Default.FormLocation.Y;
            }
        }
    }
}
