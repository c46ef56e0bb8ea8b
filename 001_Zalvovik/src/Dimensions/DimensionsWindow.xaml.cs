/*
 * Code-behind for the dimensioning dialog. It binds the view model, lets the model close the
 * dialog with a result, and parents the window to Revit's main window. It also restores its size
 * and position from the Dimensions settings and saves them again on close.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Zalvovik.Dimensions;

namespace Dimensions
{
    public partial class DimensionsWindow : Window
    {
        public DimensionsWindow(DimensionsViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            // DialogResult is set before Close so that ShowDialog returns true for Run and false
            // for Cancel.
            viewModel.CloseWindow = accepted =>
            {
                DialogResult = accepted;
                Close();
            };
            // The owner is set through the Win32 handle, so the dialog stays above Revit's main
            // window.
            new WindowInteropHelper(this) { Owner = revitHandle };
            // A saved width or height of zero or less keeps the size from the XAML.
            if (global::Zalvovik.Dimensions.Dimensions.Default.FormSize.Width > 0)
            {
                this.Width = global::Zalvovik.Dimensions.Dimensions.Default.FormSize.Width;
            }
            if (global::Zalvovik.Dimensions.Dimensions.Default.FormSize.Height > 0)
            {
                this.Height = global::Zalvovik.Dimensions.Dimensions.Default.FormSize.Height;
            }
            // The saved location is applied only if X or Y is positive. A saved position of (0,0)
            // leaves the default startup location.
            if (global::Zalvovik.Dimensions.Dimensions.Default.FormLocation.X > 0 || global::Zalvovik.Dimensions.Dimensions.Default.FormLocation.Y > 0)
            {
                this.WindowStartupLocation = WindowStartupLocation.Manual;
                this.Left = global::Zalvovik.Dimensions.Dimensions.Default.FormLocation.X;
                this.Top = global::Zalvovik.Dimensions.Dimensions.Default.FormLocation.Y;
            }
        }
        protected override void OnClosed(EventArgs e)
        {

            // Size and position are saved on every close, including Cancel, truncated to whole
            // numbers.
            global::Zalvovik.Dimensions.Dimensions.Default.FormSize = new System.Drawing.Size((int)this.Width, (int)this.Height);
            global::Zalvovik.Dimensions.Dimensions.Default.FormLocation = new System.Drawing.Point((int)this.Left, (int)this.Top);
            global::Zalvovik.Dimensions.Dimensions.Default.Save();
            base.OnClosed(e);
        }
    }
}
