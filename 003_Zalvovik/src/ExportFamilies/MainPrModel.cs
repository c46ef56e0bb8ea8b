/*
 * Holds the extractor's bindable state: the current document, the category list, and the save
 * path.
 */
namespace ExportFamilies
{
    using Autodesk.Revit.DB;
    using System.ComponentModel;

    public class MainPrModel : INotifyPropertyChanged
    {
        private Document _doc;
        private BindingList<CategoryClass> _categoriesIds = new BindingList<CategoryClass>();

        /// <summary>
        /// Not cached: it reads and writes the persisted extractor settings, saving and notifying
        /// on every assignment, even of the same value.
        /// </summary>
        public string SavePath
        {
            get => Zalvovik.FamilyExtractor.Settings.Default.SavePath;
            set
            {
                Zalvovik.FamilyExtractor.Settings.Default.SavePath = value;
                Zalvovik.FamilyExtractor.Settings.Default.Save();
                OnPropertyChanged("SavePath");
            }
        }

        public Document Doc
        {
            get => _doc;
            set
            {
                if (_doc == value) return;
                _doc = value;
                OnPropertyChanged("Doc");
            }
        }

        /// <summary>
        /// Replacing the list raises CategoriesIds; changes inside the BindingList are reported
        /// only through its own ListChanged event.
        /// </summary>
        public BindingList<CategoryClass> CategoriesIds
        {
            get => _categoriesIds;
            set
            {
                if (_categoriesIds == value) return;
                _categoriesIds = value;
                OnPropertyChanged("CategoriesIds");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
