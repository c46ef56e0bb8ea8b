/*
 * Code-behind that binds the extractor window to its view model and hands the view model a
 * delegate that closes this window.
 */
namespace ExportFamilies
{
    using System;
    using System.Windows;
    using System.Windows.Interop;

    public partial class FamilyExtractorWindow : Window
    {
        public FamilyExtractorWindow(FamilyExtractorViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();

            DataContext = viewModel;
            viewModel.CloseWindow = () => Close();
            new WindowInteropHelper(this).Owner = revitHandle;
        }
    }
}
