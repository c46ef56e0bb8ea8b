/*
 * Hosts the floor creation dialog as a WPF window bound to the view model. The view model closes
 * it through the CloseWindow delegate, which also sets the dialog result. The Revit main window
 * owns it, and its size and position are saved to settings on every close and restored when it
 * opens.
 */
using Autodesk.Revit.DB.Architecture;

using System;
using System.Windows;
using System.Windows.Interop;



namespace sootvetstvie
{
    public partial class FloorsCreateWindow : Window
    {
        public FloorsCreateWindow(FloorsCreateViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            // Setting DialogResult works only on a window opened with ShowDialog; true means run,
            // false means cancel.
            viewModel.CloseWindow = accepted =>
            {
                DialogResult = accepted;
                Close();
            };

            // Making Revit's main window the owner keeps the dialog above Revit and tied to its
            // minimize state.
            new WindowInteropHelper(this).Owner = revitHandle;
            RestoreGeometry();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Width and height are truncated to whole units. Geometry is saved whether the dialog
            // was accepted or cancelled.
            Zalvovik.FloorsCreate.FloorsCreateWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            Zalvovik.FloorsCreate.FloorsCreateWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            Zalvovik.FloorsCreate.FloorsCreateWindowSettings.Default.Save();
            base.OnClosed(e);
        }

        private void RestoreGeometry()
        {
            // A zero size, the value before anything was saved, leaves the size set in XAML.
            if (Zalvovik.FloorsCreate.FloorsCreateWindowSettings.Default.FormSize.Width > 0)
            {
                Width = Zalvovik.FloorsCreate.FloorsCreateWindowSettings.Default.FormSize.Width;
            }

            if (Zalvovik.FloorsCreate.FloorsCreateWindowSettings.Default.FormSize.Height > 0)
            {
                Height = Zalvovik.FloorsCreate.FloorsCreateWindowSettings.Default.FormSize.Height;
            }

            // The position is restored only when a coordinate is positive, so (0,0) or a position
            // fully at negative coordinates is ignored and the default placement is kept.
            if (Zalvovik.FloorsCreate.FloorsCreateWindowSettings.Default.FormLocation.X > 0 || Zalvovik.FloorsCreate.FloorsCreateWindowSettings.Default.FormLocation.Y > 0)
            {
                Left = Zalvovik.FloorsCreate.FloorsCreateWindowSettings.Default.FormLocation.X;
                Top = Zalvovik.FloorsCreate.FloorsCreateWindowSettings.Default.FormLocation.Y;
            }
        }
    }
}
