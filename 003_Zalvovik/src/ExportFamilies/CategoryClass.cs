/*
 * One selectable category entry for data binding: Id, Name and IsChecked each raise
 * PropertyChanged only when the value actually changes, so bound controls refresh without
 * redundant notifications.
 */
namespace ExportFamilies
{
    using System.ComponentModel;

    public class CategoryClass : INotifyPropertyChanged
    {
        private int _id;
        private string _name;
        private bool _isChecked;

        public int Id
        {
            get => _id;
            set
            {
                if (_id == value) return;
                _id = value;
                OnPropertyChanged("Id");
            }
        }

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                if (_isChecked == value) return;
                _isChecked = value;
                OnPropertyChanged("IsChecked");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Property names are passed as literal strings, so renaming a property means updating its
        /// string as well.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
