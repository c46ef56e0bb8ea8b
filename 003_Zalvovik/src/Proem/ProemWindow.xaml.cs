/*
 * Settings form that binds to the view model, lets the view model close it through CloseWindow,
 * and takes Revit's main window as its owner.
 */
using System;
using System.Windows;
using Core;

namespace Proem
{
    public partial class ProemWindow : Window
    {
        public ProemWindow(ProemViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            DataContext = viewModel;
            viewModel.CloseWindow = () => Close();

            var interopHelper = new System.Windows.Interop.WindowInteropHelper(this);
            interopHelper.Owner = revitHandle;
        }
    }
}
