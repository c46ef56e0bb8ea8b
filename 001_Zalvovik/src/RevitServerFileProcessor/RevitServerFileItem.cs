/*
 * One entry in the export list: a model picked from the server tree, with its display name, RSN
 * path for copying and local path relative to the target folder.
 */
using Core.Mvvm;

namespace RevitServerFileProcessor
{
    public class RevitServerFileItem : ObservableObject
    {
        private bool _isSelected;

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                _isSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public string FileName { get; set; }

        public string FilePath { get; set; }

        public string RequestPath { get; set; }
    }
}
