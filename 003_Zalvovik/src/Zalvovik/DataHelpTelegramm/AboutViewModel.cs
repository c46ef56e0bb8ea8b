/*
 * Backs the About window. The constructor gathers the installed version and licence settings into
 * a single AboutText string, and three commands close the window, show a TaskDialog describing the
 * subscription mode, or toggle that mode. Toggling writes Settings.Default.tnMode, saves it, and
 * passes the new value to ButtonEnabler together with the Revit application. It then tells the
 * user and closes the window through the CloseWindow delegate that the view assigns.
 */
using System;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Core.Mvvm;
using Zalvovik.Core;
using Zalvovik.Core.Installation;

namespace Zalvovik.DataHelpTelegramm
{
    public class AboutViewModel : ObservableObject
    {
        private readonly UIApplication _uiApp;

        public Action CloseWindow { get; set; }

        public string AboutText { get; }

        public string ToggleSubscriptionText =>
            Settings.Default.tnMode ? "Деактивировать подписку ТЕХНО" : "Активировать подписку ТЕХНО";

        public ICommand CloseCommand { get; }

        public ICommand ShowInfoCommand { get; }

        public ICommand ToggleSubscriptionCommand { get; }

        public AboutViewModel(UIApplication uiApp)
        {
            _uiApp = uiApp;
            // Must run before AboutText is built, because the text reads reg_user_id only once,
            // here, and is never recomputed.
            EnsureCopyIdLoaded();
            var version = InstalledVersionProvider.GetInstalledVersion();
            AboutText =
                "Техник-Архитектор" + Environment.NewLine +
                "http://plugin-site.example" + Environment.NewLine +
                "Версия " + version + Environment.NewLine +
                "Ivan Petrov. © 2020-" + DateTime.Now.Year + Environment.NewLine +
                "Id Вашей копии: " + Settings.Default.reg_user_id + Environment.NewLine +
                "(Id потребуется при обращении за технической консультацией)" + Environment.NewLine +
                "Оставшееся время работы: " + Settings.Default.lasted_trial2 + Environment.NewLine +
                (Settings.Default.tnMode ? Environment.NewLine + "Подписка ТЕХНО активна" : string.Empty);

            CloseCommand = new RelayCommand(Close);
            ShowInfoCommand = new RelayCommand(ShowInfo);
            ToggleSubscriptionCommand = new RelayCommand(ToggleSubscription);
        }

        private void Close()
        {
            CloseWindow?.Invoke();
        }

        private static void ShowInfo()
        {
            var dialog = new TaskDialog("Что такое подписка ТЕХНО?")
            {
                MainContent =
                    "Подписка ТЕХНО представляет собой режим, в котором доступны инструменты работы с полами и кровлями. " +
                    "Однако, в этом режиме вы можете использовать в своих конструкциях только материалы SYVENOR."
            };
            dialog.Show();
        }

        private void ToggleSubscription()
        {
            Settings.Default.tnMode = !Settings.Default.tnMode;
            Settings.Default.Save();

            tn.ButtonEnabler.EnableDisable(Settings.Default.tnMode, _uiApp);

            TaskDialog.Show(
                "Подписка ТЕХНО",
                Settings.Default.tnMode ? "Подписка ТЕХНО активна!" : "Подписка ТЕХНО деактивирована!");

            // AboutText keeps its old subscription line because it was composed in the
            // constructor; only the button caption is re-raised before the window closes.
            OnPropertyChanged(nameof(ToggleSubscriptionText));
            Close();
        }

        private void EnsureCopyIdLoaded()
        {
            // The authorization call is skipped when the subscription mode is on or a stored id
            // above zero already exists, so an id of 0 or less triggers it on every construction.
            if (Settings.Default.tnMode || Settings.Default.reg_user_id > 0)
            {
                return;
            }

            Entitl.Authorization.AuthorizationResult(_uiApp);
        }
    }
}
