/*
 * Hosts the finish dialog. It binds the view model, lets it close the window through CloseWindow
 * and makes Revit's main window the owner. On opening it keeps a fixed size and restores the last
 * position; size and position are saved when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Zalvovik.FinishPodschet;

namespace podschet_otdelki
{
    public partial class FinishPodschetWindow : Window
    {
        private const int FixedWindowWidth = 760;
        private const int FixedWindowHeight = 430;

        public FinishPodschetWindow(FinishPodschetViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Setting DialogResult throws InvalidOperationException when the window was not shown
            // as a dialog; the catch lets Close run in that case as well.
            viewModel.CloseWindow = accepted =>
            {
                try
                {
                    DialogResult = accepted;
                }
                catch (InvalidOperationException)
                {
                }
                Close();
            };
            new WindowInteropHelper(this).Owner = revitHandle;
            RestoreGeometry();
        }

        protected override void OnClosed(EventArgs e)
        {
            FinishPodschetWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            FinishPodschetWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            FinishPodschetWindowSettings.Default.Save();
            base.OnClosed(e);
        }

        /// <summary>
        /// The saved size is not used, only the location, and only when X or Y is positive, so a
        /// stored 0,0 keeps the default start location.
        /// </summary>
        private void RestoreGeometry()
        {
            Width = FixedWindowWidth;
            Height = FixedWindowHeight;
            if (FinishPodschetWindowSettings.Default.FormLocation.X > 0 || FinishPodschetWindowSettings.Default.FormLocation.Y > 0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = FinishPodschetWindowSettings.Default.FormLocation.X;
                Top = FinishPodschetWindowSettings.Default.FormLocation.Y;
            }
        }
    }
}
