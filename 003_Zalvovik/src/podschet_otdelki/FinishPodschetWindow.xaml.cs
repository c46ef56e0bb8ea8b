/*
 * Hosts the finish dialog as a WPF window bound to the view model, owned by the Revit main window,
 * with a fixed size and a position that is remembered on close.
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
            // with ShowDialog, and swallowing it lets Close still run in that case.
            viewModel.CloseWindow = delegate (bool accepted)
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

            // Using Revit's main window as owner keeps this window above Revit and tied to it.
            new WindowInteropHelper(this).Owner = revitHandle;
            RestoreGeometry();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Values are truncated to int. The size is saved, but RestoreGeometry always applies
            // the fixed constants instead.
            FinishPodschetWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            FinishPodschetWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            FinishPodschetWindowSettings.Default.Save();
            base.OnClosed(e);
        }

        private void RestoreGeometry()
        {
            Width = FixedWindowWidth;
            Height = FixedWindowHeight;

            // A saved position is applied only if at least one coordinate is positive, so 0,0 or a
            // spot with both coordinates at or below zero keeps the XAML startup position.
            if (FinishPodschetWindowSettings.Default.FormLocation.X > 0 ||
                FinishPodschetWindowSettings.Default.FormLocation.Y > 0)
            {
                Left = FinishPodschetWindowSettings.Default.FormLocation.X;
                Top = FinishPodschetWindowSettings.Default.FormLocation.Y;
            }
        }
    }
}
