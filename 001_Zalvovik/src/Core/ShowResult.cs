/*
 * Shows command results in a Revit TaskDialog. The two-argument Show puts the error text in the
 * expandable details and, when that text is not empty, adds a link that writes it to a text file
 * the user picks with SaveFileDialog.
 */
using System;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.UI;
using System.IO;
using TaskDialog = Autodesk.Revit.UI.TaskDialog;

namespace Core
{
    public class ShowResult
    {
        public void Show(string content)
        {
            var td = new TaskDialog("Результат выполнения команды");
            td.MainContent = content;
            td.Show();
        }

        /// <summary>
        /// errors must not be null, because its Length is read. An empty string shows only the
        /// content and the Close link.
        /// </summary>
        public void Show(string content, string errors)
        {
            var td = new TaskDialog("Результат выполнения команды");
            td.MainContent = content;
            if (errors.Length > 0)
            {
                td.MainContent = td.MainContent + Environment.NewLine + "В процессе возникли ошибки, разверните подробное описание для их просмотра.";
                td.ExpandedContent = errors;
                td.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Сохранить отчет");
            }


            td.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Закрыть");

            var tdResult = td.Show();

            // Show returns the id of the chosen command link, and comparing it as an int picks the
            // save branch. Cancelling the save dialog returns without writing anything.
            if ((int)TaskDialogCommandLinkId.CommandLink1 == (int)tdResult)
            {
                var sd = new SaveFileDialog() { Filter = "Text files(*.txt)|*.txt|All files(*.*)|*.*" };
                if (sd.ShowDialog() == DialogResult.Cancel)
                    return;
                var fname = sd.FileName;
                File.WriteAllText(fname, errors);
                MessageBox.Show("Файл сохранен");

            }

            if ((int)TaskDialogCommandLinkId.CommandLink2 == (int)tdResult)
            {
                td.Dispose();
            }
        }


    }
}
