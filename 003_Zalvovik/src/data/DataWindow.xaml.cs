/*
 * Shows the settings view model as a dialog owned by Revit's main window, closable from the view
 * model through its CloseWindow delegate. A saved position is applied only when either coordinate
 * is positive, and size and position are stored on close.
 */
using System;
using System.Windows;
using System.Windows.Interop;

namespace data
{
    public partial class DataWindow : Window
    {
        public DataWindow(DataViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.CloseWindow = Close;

            // WindowInteropHelper ties this WPF window to the Win32 handle of Revit, keeping the
            // dialog above it.
            new WindowInteropHelper(this).Owner = revitHandle;

            // The default 0,0 counts as nothing saved, so the XAML startup location is kept; a
            // saved point of -5,0 is also ignored.
            if (DataWindowSettings.Default.FormLocation.X > 0 || DataWindowSettings.Default.FormLocation.Y > 0)
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = DataWindowSettings.Default.FormLocation.X;
                Top = DataWindowSettings.Default.FormLocation.Y;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            DataWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            DataWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            DataWindowSettings.Default.Save();
            base.OnClosed(e);
        }
    }
}
