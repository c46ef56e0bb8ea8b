/*
 * Shows the wall type items as a picker dialog. The buttons tick or clear every item in place, and
 * Accept closes with a true result, after which the caller reads IsSelected from the same list.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;

namespace wall_finish
{
    public partial class WallTypeSelectionWindow : Window
    {
        private readonly IList<WallTypeSelectionItem> _items;

        public WallTypeSelectionWindow(
            IList<WallTypeSelectionItem> items,
            IntPtr revitHandle)
        {
            InitializeComponent();
            _items = items;
            // The list itself is the data context, so the view binds straight to the items.
            DataContext = _items;
            new WindowInteropHelper(this).Owner = revitHandle;
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (WallTypeSelectionItem item in _items)
            {
                // Each assignment raises an IsSelected change notice, so the checkboxes update.
                item.IsSelected = true;
            }
        }

        private void ClearAll_Click(object sender, RoutedEventArgs e)
        {
            foreach (WallTypeSelectionItem item in _items)
            {
                item.IsSelected = false;
            }
        }

        private void Accept_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
