/*
 * Binds the view model and gives it hide and show delegates; closing is cancelled and only hides
 * the window, so one instance lives until shutdown.
 */
using System.Windows;

namespace Zalvovik.Updater.App;

public partial class MainWindow : Window
{
    public MainWindow(UpdaterViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.HideWindow = Hide;
        viewModel.ShowWindow = ShowFromTray;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        e.Cancel = true;
        Hide();
    }

    private void ShowFromTray()
    {
        Show();
        // Minimizing hides the window to the tray, so it is restored to Normal before being
        // activated.
        WindowState = WindowState.Normal;
        Activate();
    }
}
