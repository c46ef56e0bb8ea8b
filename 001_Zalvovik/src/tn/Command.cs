/*
 * Offers the ТЕХНО mode according to the stored regstatus. The values "no" and "registered" get an
 * informational dialog whose outcome is ignored. "expired" gets three command links: enable the
 * mode, go to payment, or cancel. Any other status returns Succeeded without showing a dialog.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace tn;

[Transaction(TransactionMode.Manual)]
public class Command : IExternalCommand
{
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        var uiapp = commandData.Application;
        var uiDoc = uiapp.ActiveUIDocument;
        var app = uiapp.Application;
        var doc = uiDoc.Document;

        // This dialog appears while a subscription is in effect; the value returned by Show is not
        // used, and the command reports Succeeded.
        if (Zalvovik.Settings.Default.regstatus == "no" || Zalvovik.Settings.Default.regstatus == "registered")
        {
            var mainDialogNr = new TaskDialog("Режим работы с использованием продукции SYVENOR");
            mainDialogNr.MainContent =
                "Сейчас у Вас действующая подписка на плагин. Однако, по истечении ее срока Вы можете активировать подписку ТЕХНО. В этом режиме Вы сможете бесплатно пользоваться частью функционала плагина, при условии, что Вы используете материалы из <a href=\"https://library.example/revit/\">библиотеки SYVENOR</a>";
            mainDialogNr.ExpandedContent =
                "много текста много текста много текста много текста много текста много текста много текста много текста";
            mainDialogNr.FooterText = "Что такое подписка ТЕХНО?";
            var result = mainDialogNr.Show();
            return Result.Succeeded;
        }

        if (Zalvovik.Settings.Default.regstatus == "expired")
        {
            var mainDialog = new TaskDialog("Режим работы с использованием продукции SYVENOR");
            mainDialog.MainContent =
                "Вы хотите активировать подписку ТЕХНО? В этом режиме Вы сможете бесплатно пользоваться частью функционала плагина, при условии, что Вы используете материалы из <a href=\"https://library.example/revit/\">библиотеки SYVENOR</a>";
            mainDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Активировать подписку ТЕХНО");
            mainDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Перейти к оплате обычной подписки");
            mainDialog.AddCommandLink(TaskDialogCommandLinkId.CommandLink3, "Отмена");
            mainDialog.ExpandedContent =
                "много текста много текста много текста много текста много текста много текста много текста много текста";
            mainDialog.FooterText = "Что такое подписка ТЕХНО?";
            var result = mainDialog.Show();
            if ((int)TaskDialogResult.CommandLink1 == (int)result)
            {
                // Enabling saves tnMode and disables the ribbon items that are not allowed, then
                // returns Succeeded.
                Actions.TnEnable(uiapp);
                return Result.Succeeded;
            }

            if ((int)TaskDialogResult.CommandLink2 == (int)result)
            {
                // There is no return after the payment call, so control passes the third check and
                // ends at the final Succeeded.
                Entitl.Authorization.oplata(uiapp);
            }

            if ((int)TaskDialogResult.CommandLink3 == (int)result)
            {
                // Only the third link yields Cancelled, and closing the dialog any other way
                // reaches Succeeded.
                return Result.Cancelled;
            }
        }

        return Result.Succeeded;
    }
}
