/*
 * Shows a WPF window owned by the Revit main window, with a server tree and a file grid bound to a
 * RevitServerViewModel, and forwards user actions to that view model. The constructor binds the
 * tree to the view model's Nodes and restores size and position from Settings.Default, and
 * OnClosed writes them back. Tree selection, tree double-click, grid double-click and the per-row
 * context menu each call one view model method with the clicked item cast to its expected type.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Zalvovik.RevitServer;

namespace RevitServerFileProcessor
{
    public partial class RevitServerWindow : Window
    {
        private readonly RevitServerViewModel _viewModel;

        public RevitServerWindow(RevitServerViewModel viewModel, nint revitHandle)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
            // Setting the interop Owner to the Revit window handle makes this WPF window an owned
            // window, so it stays above Revit and minimizes with it.
            new WindowInteropHelper(this).Owner = revitHandle;

            ServerTreeView.ItemsSource = _viewModel.Nodes;
            ServerTreeView.SelectedItemChanged += ServerTreeViewOnSelectedItemChanged;
            ServerTreeView.MouseDoubleClick += ServerTreeViewOnMouseDoubleClick;

            // Stored values are applied only when positive, so a zero default keeps the XAML size.
            // For location, one positive coordinate is enough: a saved (0, 250) still restores
            // both Left and Top.
            if (Settings.Default.FormSize.Width > 0)
            {
                Width = Settings.Default.FormSize.Width;
            }

            if (Settings.Default.FormSize.Height > 0)
            {
                Height = Settings.Default.FormSize.Height;
            }

            if (Settings.Default.FormLocation.X > 0 || Settings.Default.FormLocation.Y > 0)
            {
                Left = Settings.Default.FormLocation.X;
                Top = Settings.Default.FormLocation.Y;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Width, Height, Left and Top are doubles truncated to int here, so a width of 812.6
            // is saved as 812.
            Settings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            Settings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            Settings.Default.Save();
            base.OnClosed(e);
        }

        private void ServerTreeViewOnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The as-cast passes null to SelectNode when the selection is cleared or is not a
            // RevitServerNode.
            _viewModel.SelectNode(e.NewValue as RevitServerNode);
        }

        private void ServerTreeViewOnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The tree's current selection is added, not necessarily the item under the mouse. The
            // value is null when nothing, or something other than a node, is selected.
            _viewModel.AddModel(ServerTreeView.SelectedItem as RevitServerNode);
        }

        private void FilesDataGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (FilesDataGrid.SelectedItem is RevitServerFileItem fileItem)
            {
                _viewModel.OpenFileFolder(fileItem);
            }
        }

        private void FilesDataGrid_OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            // Every row gets its own fresh menu as it loads. The click handlers look up the row's
            // data only at click time, through GetContextMenuItem.
            var contextMenu = new ContextMenu();

            var openFolderMenuItem = new MenuItem { Header = "Открыть папку" };
            openFolderMenuItem.Click += OpenFolderMenuItem_OnClick;
            contextMenu.Items.Add(openFolderMenuItem);

            var removeMenuItem = new MenuItem { Header = "Удалить из списка" };
            removeMenuItem.Click += RemoveFileMenuItem_OnClick;
            contextMenu.Items.Add(removeMenuItem);

            e.Row.ContextMenu = contextMenu;
        }

        private void OpenFolderMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var fileItem = GetContextMenuItem(sender);
            if (fileItem != null)
            {
                _viewModel.OpenFileFolder(fileItem);
            }
        }

        private void RemoveFileMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var fileItem = GetContextMenuItem(sender);
            if (fileItem != null)
            {
                _viewModel.RemoveFileFromList(fileItem);
            }
        }

        private static RevitServerFileItem GetContextMenuItem(object sender)
        {
            // The menu item's parent ContextMenu has the row it opened on as its PlacementTarget,
            // and that row's DataContext is the file item. If any link in this chain is missing,
            // or the item is not a RevitServerFileItem, the method returns null.
            if (sender is MenuItem { Parent: ContextMenu { PlacementTarget: FrameworkElement placementTarget } })
            {
                return placementTarget.DataContext as RevitServerFileItem;
            }

            return null;
        }
    }
}
