/*
 * Code-behind for a WPF window that shows a server tree and a file grid, both bound to the view
 * model passed in. It turns tree selection, double clicks and row context-menu commands into
 * view-model calls. The constructor restores the saved window size and position from application
 * settings, and OnClosed writes them back and saves them. The window is made a child of a native
 * host window through its handle.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using MessageBox = System.Windows.MessageBox;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace RevitServerFileProcessor
{
    public partial class RevitServerWindow
    {
        private readonly RevitServerViewModel _viewModel;

        /// <summary>
        /// The view model becomes both the DataContext and the tree's item source, so the view
        /// model and the event handlers below work on the same Nodes collection.
        /// </summary>
        public RevitServerWindow(RevitServerViewModel viewModel, IntPtr revitHandle)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
            // WindowInteropHelper sets a native window handle as the owner, which a WPF Window
            // property cannot do on its own.
            new WindowInteropHelper(this).Owner = revitHandle;

            ServerTreeView.ItemsSource = _viewModel.Nodes;
            ServerTreeView.SelectedItemChanged += ServerTreeViewOnSelectedItemChanged;
            ServerTreeView.MouseDoubleClick += ServerTreeViewOnMouseDoubleClick;

            // A stored width or height is applied only when it is above zero, so the default empty
            // Size leaves the size set in XAML in place.
            if (Zalvovik.RevitServer.Settings.Default.FormSize.Width > 0)
                Width = Zalvovik.RevitServer.Settings.Default.FormSize.Width;

            if (Zalvovik.RevitServer.Settings.Default.FormSize.Height > 0)
                Height = Zalvovik.RevitServer.Settings.Default.FormSize.Height;

            // The saved position is restored when either coordinate is positive. A saved (0,0), or
            // a position where both coordinates are zero or negative, keeps the default placement.
            if (Zalvovik.RevitServer.Settings.Default.FormLocation.X > 0 ||
                Zalvovik.RevitServer.Settings.Default.FormLocation.Y > 0)
            {
                Left = Zalvovik.RevitServer.Settings.Default.FormLocation.X;
                Top = Zalvovik.RevitServer.Settings.Default.FormLocation.Y;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Casting truncates the double values, so a width of 812.6 is stored as 812.
            Zalvovik.RevitServer.Settings.Default.FormSize = new Size((int)Width, (int)Height);
            Zalvovik.RevitServer.Settings.Default.FormLocation = new Point((int)Left, (int)Top);
            Zalvovik.RevitServer.Settings.Default.Save();
            base.OnClosed(e);
        }

        private void ServerTreeViewOnSelectedItemChanged(
            object sender,
            RoutedPropertyChangedEventArgs<object> e)
        {
            // The `as` cast gives null when the selection is cleared, and that null is passed on
            // to SelectNode.
            _viewModel.SelectNode(e.NewValue as RevitServerNode);
        }

        private void ServerTreeViewOnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // This acts on the current selection, not on the item under the pointer. A double
            // click on empty space therefore acts on the last selected node, or on null.
            _viewModel.AddModel(ServerTreeView.SelectedItem as RevitServerNode);
        }

        private void FilesDataGrid_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = FilesDataGrid.SelectedItem as RevitServerFileItem;
            if (item == null)
                return;

            _viewModel.OpenFileFolder(item);
        }

        /// <summary>
        /// Each loaded row gets its own menu. The menu items do not capture the row's item; they
        /// find it when clicked through GetContextMenuItem.
        /// </summary>
        private void FilesDataGrid_OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            var contextMenu = new ContextMenu();

            var openFolderMenuItem = new MenuItem { Header = "Открыть папку" };
            openFolderMenuItem.Click += OpenFolderMenuItem_OnClick;
            contextMenu.Items.Add(openFolderMenuItem);

            var removeFileMenuItem = new MenuItem { Header = "Удалить из списка" };
            removeFileMenuItem.Click += RemoveFileMenuItem_OnClick;
            contextMenu.Items.Add(removeFileMenuItem);

            e.Row.ContextMenu = contextMenu;
        }

        private void OpenFolderMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var item = GetContextMenuItem(sender);
            if (item == null)
                return;

            _viewModel.OpenFileFolder(item);
        }

        private void RemoveFileMenuItem_OnClick(object sender, RoutedEventArgs e)
        {
            var item = GetContextMenuItem(sender);
            if (item == null)
                return;

            _viewModel.RemoveFileFromList(item);
        }

        /// <summary>
        /// Walks from the clicked MenuItem to its ContextMenu, then to the row the menu opened on
        /// (PlacementTarget), and takes that row's DataContext. A break anywhere in this chain
        /// returns null, and the callers then do nothing.
        /// </summary>
        private static RevitServerFileItem GetContextMenuItem(object sender)
        {
            var menuItem = sender as MenuItem;
            var menu = menuItem?.Parent as ContextMenu;
            var placementTarget = menu?.PlacementTarget as FrameworkElement;
            return placementTarget?.DataContext as RevitServerFileItem;
        }

    }
}
