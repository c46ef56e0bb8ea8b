/*
 * Holds the data the export dialog works on: the source document, the category rows and the save
 * folder. SavePath has no field of its own; it reads and writes the FamilyExtractor settings and
 * saves them on every assignment, so the last chosen folder persists. Doc and CategoriesIds notify
 * only on a real change, while SavePath notifies on every set.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Document = Autodesk.Revit.DB.Document;
using FlowDirection = Autodesk.Revit.DB.Mechanical.FlowDirection;

namespace ExportFamilies
{
    /// <summary>
    /// Модель данных для окна экспорта семейств
    /// </summary>
    public class MainPrModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Путь для сохранения экспортированных семейств
        /// </summary>
        /// <remarks>
        /// При изменении значения автоматически сохраняет его в настройки приложения
        /// </remarks>
        public string SavePath
        {
            get
            {
                return Zalvovik.FamilyExtractor.Settings.Default.SavePath;
            }
            // Every assignment writes the settings to storage and raises PropertyChanged, even
            // when the value is unchanged. FamilyExtractorViewModel.SavePath raises its own
            // notification as well.
            set
            {
                Zalvovik.FamilyExtractor.Settings.Default.SavePath = value;
                Zalvovik.FamilyExtractor.Settings.Default.Save();
                OnPropertyChanged("SavePath");
            }
        }

        /// <summary>
        /// Текущий документ Revit
        /// </summary>
        private Document _doc;
        public Document Doc
        {
            get { return _doc; }
            set
            {
                if (_doc != value)
                {
                    _doc = value;
                    OnPropertyChanged("Doc");
                }
            }
        }

        /// <summary>
        /// Starts as an empty list rather than null. The view model copies it once in its
        /// constructor, so the rows must be added before that point; replacing the list later does
        /// not change the dialog.
        /// </summary>
        private BindingList<CategoryClass> _categoriesIds = new BindingList<CategoryClass>();
        /// <summary>
        /// Список категорий для экспорта с настройкой выбора
        /// </summary>
        public BindingList<CategoryClass> CategoriesIds
        {
            get { return _categoriesIds; }
            set
            {
                if (_categoriesIds != value)
                {
                    _categoriesIds = value;
                    OnPropertyChanged("CategoriesIds");
                }
            }
        }

        /// <summary>
        /// Событие изменения свойства для реализации INotifyPropertyChanged
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Вызывает событие изменения свойства
        /// </summary>
        /// <param name="propertyName">Имя изменённого свойства</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
