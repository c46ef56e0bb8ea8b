/*
 * Shows an About dialog for the add-in and lets the user switch the subscription mode on or off.
 * Before the dialog is built, Entitl authorization runs only when the mode is off and no positive
 * copy id is stored. The dialog reads the installed version, copy id, remaining trial time and
 * mode flag from Zalvovik.Settings.Default. The first command link flips and saves the mode and
 * updates buttons through ButtonEnabler; the second shows an explanation. Any exception is shown
 * in full and returned as Failed.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalvovik.Core.Installation;
using tn;

namespace help
{
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(
          ExternalCommandData commandData,
          ref string message,
          ElementSet elements)
        {
            try
            {
                ShowAboutDialog(commandData.Application);

                return Result.Succeeded;
            }
            catch (System.Exception ex)
            {
                // Revit shows message when Failed is returned, while the dialog shows the full
                // exception including its stack trace.
                message = ex.Message;
                TaskDialog.Show("О программе", ex.ToString());

                return Result.Failed;
            }
        }

        private static void ShowAboutDialog(UIApplication uiapp)
        {
            EnsureCopyIdLoaded(uiapp);

            string version = InstalledVersionProvider.GetInstalledVersion();

            var dialog = new TaskDialog("О программе")
            {
                Title = "О программе",
                MainInstruction = "Техник-Архитектор",
                MainContent = "http://product-site.example" + System.Environment.NewLine +
                             "Версия " + version + System.Environment.NewLine +
                             "Ivan Petrov. © 2020-" + System.DateTime.Now.Year.ToString() + System.Environment.NewLine +
                             "Id Вашей копии: " + Zalvovik.Settings.Default.reg_user_id.ToString() + System.Environment.NewLine +
                             "(Id потребуется при обращении за технической консультацией)" + System.Environment.NewLine +
                             "Оставшееся время работы: " + Zalvovik.Settings.Default.lasted_trial2 +
                             (Zalvovik.Settings.Default.tnMode ? System.Environment.NewLine + "Подписка ТЕХНО активна" : string.Empty)
            };

            // The link text follows the current mode, so the same link either turns the mode on or
            // off.
            dialog.AddCommandLink(
                TaskDialogCommandLinkId.CommandLink1,
                Zalvovik.Settings.Default.tnMode ? "Деактивировать подписку ТЕХНО" : "Активировать подписку ТЕХНО");
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Что такое подписка ТЕХНО?");
            dialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Закрыть");

            var result = dialog.Show();
            // CommandLink3 and closing the dialog fall through with no action.
            if (result == TaskDialogResult.CommandLink1)
                ToggleTechnoSubscription(uiapp);
            if (result == TaskDialogResult.CommandLink2)
                ShowTechnoInfo();
        }

        private static void ToggleTechnoSubscription(UIApplication uiapp)
        {
            // The flag is saved before EnableDisable runs, so the new mode stays persisted even if
            // that call throws into Execute's catch.
            Zalvovik.Settings.Default.tnMode = !Zalvovik.Settings.Default.tnMode;
            Zalvovik.Settings.Default.Save();
            ButtonEnabler.EnableDisable(Zalvovik.Settings.Default.tnMode, uiapp);
            TaskDialog.Show(
                "Подписка ТЕХНО",
                Zalvovik.Settings.Default.tnMode ? "Подписка ТЕХНО активна!" : "Подписка ТЕХНО деактивирована!");
        }

        private static void ShowTechnoInfo()
        {
            var dialog = new TaskDialog("Что такое подписка ТЕХНО?")
            {
                MainContent =
                    "Подписка ТЕХНО представляет собой режим, в котором доступны инструменты работы с полами и кровлями. " +
                    "Однако, в этом режиме вы можете использовать в своих конструкциях только материалы ПРИМЕРСТРОЙ."
            };
            dialog.Show();
        }

        private static void EnsureCopyIdLoaded(UIApplication uiapp)
        {
            // A zero or negative copy id with the mode off triggers authorization; otherwise
            // nothing is done.
            if (Zalvovik.Settings.Default.tnMode || Zalvovik.Settings.Default.reg_user_id > 0)
                return;

            Entitl.Authorization.AuthorizationResult(uiapp);
        }
    }
}
