/*
 * A node of the Revit Server tree (server, folder or model) with its child nodes. It holds a
 * display path joined with '|' from "Server" and the request path used to query the server. Only
 * IsExpanded raises change notification; the other values are set once while the tree is built.
 */
using System.Collections.ObjectModel;
using Core.Mvvm;

namespace RevitServerFileProcessor
{
    public class RevitServerNode : ObservableObject
    {
        private bool _isExpanded;

        public ObservableCollection<RevitServerNode> Children { get; } = new ObservableCollection<RevitServerNode>();

        public string Name { get; set; }

        public string FullPath { get; set; }

        public string RequestPath { get; set; }

        public RevitServerItemType ItemType { get; set; }

        public bool IsExpanded
        {
            get { return _isExpanded; }
            set
            {
                _isExpanded = value;
                OnPropertyChanged("IsExpanded");
            }
        }
    }
}
