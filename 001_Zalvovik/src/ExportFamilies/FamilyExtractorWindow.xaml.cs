/*
 * Code-behind for the export dialog. It sets the view model as DataContext, lets the view model
 * close the window through CloseWindow, and makes the given Revit handle the owner, so the dialog
 * stays above Revit.
 */
using System.Windows;
using System.Windows.Interop;

namespace ExportFamilies
{
    /// <summary>
    /// Модальное диалоговое окно для экспорта семейств Revit
    /// </summary>
    public partial class FamilyExtractorWindow : Window
    {
        /// <summary>
        /// Инициализирует новый экземпляр класса с указанием ViewModel и хендла родительского окна
        /// </summary>
        /// <param name="viewModel">ViewModel диалога</param>
        /// <param name="revitHandle">Хендл окна Revit</param>
        public FamilyExtractorWindow(FamilyExtractorViewModel viewModel, System.IntPtr revitHandle)
        {
            InitializeComponent();

            DataContext = viewModel;
            // Export ends by invoking CloseWindow, so without this assignment the window would
            // stay open after an export.
            viewModel.CloseWindow = () => Close();

            // Устанавливаем родительское окно для корректного отображения
            new WindowInteropHelper(this).Owner = revitHandle;
        }
    }
}
