/*
 * A checkable category row for the export dialog, holding an id, a name and a selection flag. Each
 * setter raises PropertyChanged only when the value really changes, so bound controls are not
 * notified for assignments that change nothing.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ExportFamilies
{
    /// <summary>
    /// Класс, представляющий категорию Revit для экспорта семейств
    /// </summary>
    public class CategoryClass : INotifyPropertyChanged
    {
        /// <summary>
        /// Matched against Core.Utils.GetValueOfID(fam.FamilyCategoryId) in
        /// FamilyExtractorViewModel.Export to find the row for each family.
        /// </summary>
        private int _id;
        /// <summary>
        /// Уникальный идентификатор категории Revit
        /// </summary>
        public int Id
        {
            get { return _id; }
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("Id");
                }
            }
        }

        private string _name;
        /// <summary>
        /// Название категории (например, "Окна", "Двери")
        /// </summary>
        public string Name
        {
            get { return _name; }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Export saves only families whose category row has this flag set.
        /// </summary>
        private bool _isChecked;
        /// <summary>
        /// Признак выбора категории для экспорта семейств
        /// </summary>
        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                if (_isChecked != value)
                {
                    _isChecked = value;
                    OnPropertyChanged("IsChecked");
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
            // The null-conditional call makes raising the event a no-op when nothing is
            // subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
