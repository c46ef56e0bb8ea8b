/*
 * Puts the updater in the notification area. The context menu opens the window, starts a manual
 * check or shuts the application down, and left, double or balloon clicks re-show the window
 * through the view model's ShowWindow delegate. Minimizing the window hides it, so it is reached
 * again only from the tray. ShowUpdateAvailable is called by the automatic check loop, and Dispose
 * removes the icon and frees the loaded image.
 */
using System.Windows;
using WinForms = System.Windows.Forms;

namespace Zalvovik.Updater.App;

public sealed class TrayIconService : IDisposable
{
    private readonly WinForms.NotifyIcon _notifyIcon;
    private readonly System.Drawing.Icon _icon;

    public TrayIconService(Window window, UpdaterViewModel viewModel)
    {
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => viewModel.ShowWindow?.Invoke());
        menu.Items.Add("Проверить обновления", null, (_, _) => viewModel.CheckCommand.Execute(null));
        menu.Items.Add("Выход", null, (_, _) => Application.Current.Shutdown());

        _icon = LoadTrayIcon();
        _notifyIcon = new WinForms.NotifyIcon
        {
            Icon = _icon,
            Text = "Обновления Техник-Архитектор",
            Visible = true,
            ContextMenuStrip = menu
        };

        _notifyIcon.MouseClick += (_, args) =>
        {
            // Right clicks are left to the context menu.
            if (args.Button == WinForms.MouseButtons.Left)
            {
                viewModel.ShowWindow?.Invoke();
            }
        };
        _notifyIcon.DoubleClick += (_, _) => viewModel.ShowWindow?.Invoke();
        _notifyIcon.BalloonTipClicked += (_, _) => viewModel.ShowWindow?.Invoke();
        window.StateChanged += (_, _) =>
        {
            if (window.WindowState == WindowState.Minimized)
            {
                window.Hide();
            }
        };
    }

    public void ShowUpdateAvailable(string version, bool isRevitRunning)
    {
        _notifyIcon.BalloonTipTitle = $"Доступно обновление {version}";
        _notifyIcon.BalloonTipText = isRevitRunning
            ? "Revit сейчас запущен. Закройте его, затем откройте апдейтер и установите обновление."
            : "Revit не запущен. Откройте апдейтер, чтобы установить обновление.";
        // Ten-second balloon timeout, given in milliseconds.
        _notifyIcon.ShowBalloonTip(10_000);
    }

    public void Dispose()
    {
        _notifyIcon.Visible = false;
        _notifyIcon.Dispose();
        _icon.Dispose();
    }

    private static System.Drawing.Icon LoadTrayIcon()
    {
        using var stream = typeof(TrayIconService).Assembly.GetManifestResourceStream("Resources.trayIcon.ico");

        if (stream is null)
        {
            // If the embedded icon is missing, a copy of the system icon is used, so disposing
            // _icon never disposes the shared system one.
            return (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone();
        }

        using var icon = new System.Drawing.Icon(stream);

        // Cloned so the returned icon does not depend on the stream and icon that are disposed
        // when this method ends.
        return (System.Drawing.Icon)icon.Clone();
    }
}
