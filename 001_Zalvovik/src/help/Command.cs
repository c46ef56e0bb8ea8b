/*
 * Revit command that shows an about dialog with the installed version, copy ID, remaining trial
 * time and subscription state, and lets the user switch the subscription mode. Before building the
 * text it may run authorization. The chosen command link then flips tnMode, shows an explanation,
 * or does nothing.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using tn;
using Entitl;
using System;
using Zalvovik.Core.Installation;
using Zalvovik;

namespace help;

[Transaction(TransactionMode.Manual)]
public class Command : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string? message, ElementSet elements)
    {
        try
        {
            ShowAboutDialog(commandData.Application);
            return Result.Succeeded;
        }
        catch (Exception ex)
        {
            // Any exception from the dialog flow is reported twice: the short message goes back to
            // Revit, and the full exception text is shown in a dialog.
            message = ex.Message;
            TaskDialog.Show("О программе", ex.ToString());
            return Result.Failed;
        }
    }

    private static void ShowAboutDialog(UIApplication uiapp)
    {
        // Runs before the text is built, so any setting the authorization step changes is already
        // in place when reg_user_id is read.
        EnsureCopyIdLoaded(uiapp);

        string version = InstalledVersionProvider.GetInstalledVersion();

        TaskDialog taskDialog = new("О программе")
        {
            Title = "О программе",
            MainInstruction = "Техник-Архитектор",
            MainContent =
                "http://plugin-site.example" + Environment.NewLine +
                "Версия " + version + Environment.NewLine +
                "Ivan Petrov. © 2020-" + DateTime.Now.Year + Environment.NewLine +
                "Id Вашей копии: " + Zalvovik.Settings.Default.reg_user_id + Environment.NewLine +
                "(Id потребуется при обращении за технической консультацией)" + Environment.NewLine +
                "Оставшееся время работы: " + Zalvovik.Settings.Default.lasted_trial2 +
                (Zalvovik.Settings.Default.tnMode ? Environment.NewLine + "Подписка ТЕХНО активна" : string.Empty)
        };

        // The first link's label reflects the current mode, so the same link either activates or
        // deactivates the subscription.
        taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1,
            Zalvovik.Settings.Default.tnMode ? "Деактивировать подписку ТЕХНО" : "Активировать подписку ТЕХНО");
        taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Что такое подписка ТЕХНО?");
        taskDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Закрыть");

        TaskDialogResult result = taskDialog.Show();

        if (result == TaskDialogResult.CommandLink1)
        {
            ToggleTechnoSubscription(uiapp);
        }

        // Choosing the third link or closing the dialog matches neither branch, and the command
        // ends.
        if (result == TaskDialogResult.CommandLink2)
        {
            ShowTechnoInfo();
        }
    }

    private static void ToggleTechnoSubscription(UIApplication uiapp)
    {
        Zalvovik.Settings.Default.tnMode = !Zalvovik.Settings.Default.tnMode;
        Zalvovik.Settings.Default.Save();
        // The flag is saved before ButtonEnabler.EnableDisable receives the new state, and the
        // confirmation text is chosen from the flag after the flip.
        ButtonEnabler.EnableDisable(Zalvovik.Settings.Default.tnMode, uiapp);
        TaskDialog.Show("Подписка ТЕХНО", Zalvovik.Settings.Default.tnMode ? "Подписка ТЕХНО активна!" : "Подписка ТЕХНО деактивирована!");
    }

    private static void ShowTechnoInfo()
    {
        TaskDialog info = new("Что такое подписка ТЕХНО?")
        {
            MainContent =
                "Подписка ТЕХНО представляет собой режим, в котором доступны инструменты работы с полами и кровлями. " +
                "Однако, в этом режиме вы можете использовать в своих конструкциях только материалы ТЕХНОНИКОЛЬ."
        };

        info.Show();
    }

    private static void EnsureCopyIdLoaded(UIApplication uiapp)
    {
        // Authorization is skipped when the subscription mode is on or a positive ID is already
        // stored. Only a zero or negative ID outside that mode calls
        // Authorization.AuthorizationResult.
        if (Zalvovik.Settings.Default.tnMode || Zalvovik.Settings.Default.reg_user_id > 0)
        {
            return;
        }

        Authorization.AuthorizationResult(uiapp);
    }
}
