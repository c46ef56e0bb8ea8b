/*
 * Hosts the shared parameter deletion view, binds it to the given view model and closes when that
 * model raises RequestClose. Size and position are read from DeleteSHPSettings when the window is
 * built. Window_Closed writes them back, truncating doubles to int before saving, so a width of
 * 640.7 is stored as 640.
 */
using System;
using System.Drawing;
using System.Windows;
using DeleteShP.ViewModels;
using Zalvovik.DeleteShP;

namespace DeleteShP.Views
{
    /// <summary>
    /// Логика взаимодействия для DeleteShPWindow.xaml
    /// </summary>
    public partial class DeleteShPWindow : Window
    {
        private DeleteShPViewModel _viewModel;
        public DeleteShPWindow(DeleteShPViewModel viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            this.DataContext = _viewModel;


            _viewModel.RequestClose += (s, e) => Close();
            // Загрузка настроек из User.config
            this.Width = DeleteSHPSettings.Default.FormSize.Width;
            this.Height = DeleteSHPSettings.Default.FormSize.Height;
            this.Left = DeleteSHPSettings.Default.FormLocation.X;
            this.Top = DeleteSHPSettings.Default.FormLocation.Y;

        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Сохранение настроек в User.config
            DeleteSHPSettings.Default.FormSize = new System.Drawing.Size((int)this.Width, (int)this.Height);
            DeleteSHPSettings.Default.FormLocation = new System.Drawing.Point((int)this.Left, (int)this.Top);
            DeleteSHPSettings.Default.Save();
        }
    }
}
