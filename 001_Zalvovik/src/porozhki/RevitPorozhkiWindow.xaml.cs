/*
 * Hosts PorozhkiViewModel in a WPF dialog owned by the Revit main window, closes it through the
 * view model's CloseWindow callback, and keeps its screen position between openings.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Zalvovik.Otdelka;

namespace porozhki
{
    public partial class RevitPorozhkiWindow : Window
    {
        public RevitPorozhkiWindow(PorozhkiViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            // The callback sets DialogResult to true after a successful run and to false on
            // cancel, then closes the window.
            viewModel.CloseWindow = accepted =>
            {
                DialogResult = accepted;
                Close();
            };

            new WindowInteropHelper(this).Owner = revitHandle;
            // The saved position is used only when a coordinate is positive; otherwise the window
            // keeps its default placement.
            if (PorozhkiWindowSettings.Default.FormLocationX.X > 0 || PorozhkiWindowSettings.Default.FormLocationX.Y > 0)
            {
                this.Left = PorozhkiWindowSettings.Default.FormLocationX.X;
                this.Top = PorozhkiWindowSettings.Default.FormLocationX.Y;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // The position is stored on every close, truncated to whole units, and saved at once.
            PorozhkiWindowSettings.Default.FormLocationX = new System.Drawing.Point((int)Left, (int)Top);
            PorozhkiWindowSettings.Default.Save();
            base.OnClosed(e);
        }
    }
}
