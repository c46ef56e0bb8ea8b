/*
 * Hosts the shared-parameter dialog. It binds to the given view model and closes when the view
 * model raises RequestClose. Its size and position come from DeleteSHPSettings and are written
 * back and saved when the window closes.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using DeleteShP.ViewModels;

namespace DeleteShP.Views
{
    public partial class DeleteShPWindow : Window
    {
        private DeleteShPViewModel _viewModel;
        public DeleteShPWindow(DeleteShPViewModel viewModel)
        {
            InitializeComponent();

            _viewModel = viewModel;
            DataContext = _viewModel;
            _viewModel.RequestClose += (s, e) => Close();
            Width = Zalvovik.DeleteShP.DeleteSHPSettings.Default.FormSize.Width;
            Height = Zalvovik.DeleteShP.DeleteSHPSettings.Default.FormSize.Height;
            Left = Zalvovik.DeleteShP.DeleteSHPSettings.Default.FormLocation.X;
            Top = Zalvovik.DeleteShP.DeleteSHPSettings.Default.FormLocation.Y;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // The int casts truncate device-independent values, so a width of 812.6 is saved as
            // 812.
            Zalvovik.DeleteShP.DeleteSHPSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            Zalvovik.DeleteShP.DeleteSHPSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            Zalvovik.DeleteShP.DeleteSHPSettings.Default.Save();
        }
    }
}
