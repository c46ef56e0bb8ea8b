/*
 * Modal window for the data view model. It hands its Close method to the model, sets the Revit
 * main window as its owner through WindowInteropHelper, and saves its size and position to
 * DataWindowSettings on close.
 */
using Core;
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

            var interopHelper = new WindowInteropHelper(this)
            {
                Owner = revitHandle
            };

            // The stored location replaces the XAML startup position only when either coordinate
            // is positive, so the default 0, 0 keeps the startup position.
            if (DataWindowSettings.Default.FormLocation.X > 0 || DataWindowSettings.Default.FormLocation.Y > 0)
            {
                Left = DataWindowSettings.Default.FormLocation.X;
                Top = DataWindowSettings.Default.FormLocation.Y;
            }
        }

        protected override void OnClosed(System.EventArgs e)
        {
            DataWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            DataWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            DataWindowSettings.Default.Save();
            base.OnClosed(e);
        }
    }
}
