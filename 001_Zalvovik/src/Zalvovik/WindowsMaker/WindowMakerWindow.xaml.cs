/*
 * Hosts the window-maker dialog. It binds the view model, sets the window behind revitHandle as
 * its owner, turns the view model's close request into DialogResult, restores the saved width and
 * position, and saves size and position when it closes.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace Zalvovik.WindowsMaker
{
    public partial class WindowMakerWindow : Window
    {
        private readonly WindowMakerSettings _settings = WindowMakerSettings.Default;

        internal WindowMakerWindow(WindowMakerViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Setting the owner keeps the dialog tied to the window behind revitHandle.
            new WindowInteropHelper(this).Owner = revitHandle;

            viewModel.CloseWindow = accepted =>
            {
                // The accepted flag becomes the dialog result, true for Create and false for
                // Cancel.
                DialogResult = accepted;
                Close();
            };

            RestoreWindowGeometry();
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Width, height and position are cut to whole numbers when stored.
            _settings.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            _settings.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            _settings.Save();
        }

        private void RestoreWindowGeometry()
        {
            // Only the width is restored, and never below MinWidth. The default saved size of 0
            // leaves the width from XAML unchanged.
            if (_settings.FormSize.Width > 0)
            {
                Width = Math.Max(MinWidth, _settings.FormSize.Width);
            }

            // Both coordinates must be positive, so the default 0, 0 keeps the normal startup
            // placement.
            if (_settings.FormLocation.X > 0 && _settings.FormLocation.Y > 0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = _settings.FormLocation.X;
                Top = _settings.FormLocation.Y;
            }
        }
    }
}
