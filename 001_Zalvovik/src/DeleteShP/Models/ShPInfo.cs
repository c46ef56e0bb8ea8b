/*
 * Bindable row describing one shared parameter: its name, GUID string, element id and a Del flag.
 * Each setter stores the value and raises PropertyChanged with the property's name only when the
 * new value differs, so bound views refresh without redundant notifications.
 */
using Autodesk.Revit.DB;
using System.ComponentModel;

namespace DeleteShP.Models
{
    public class ShPInfo : INotifyPropertyChanged
    {
        private string _name;
        private string _guid;
        private bool _del;
        private ElementId _id;

        public string Name
        {
            get => _name;
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }
        }
        public string Guid
        {
            get => _guid;
            set
            {
                if (_guid != value)
                {
                    _guid = value;
                    OnPropertyChanged(nameof(Guid));
                }
            }
        }
        /// <summary>
        /// Plain bool flag. Assigning the same value again is ignored, while two real toggles raise
        /// two events.
        /// </summary>
        public bool Del
        {
            get => _del;
            set
            {
                if (_del != value)
                {
                    _del = value;
                    OnPropertyChanged(nameof(Del));
                }
            }
        }
        public ElementId Id
        {
            get => _id;
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged(nameof(Id));
                }
            }
        }
        /// <summary>
        /// Called after a backing field changes. With no subscribers, the null-conditional call
        /// does nothing.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
