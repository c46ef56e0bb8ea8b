/*
 * Feeds the settings window with the active document's phase names and the text-type parameter
 * names of a room, and exposes the shared settings object, which persists every edit itself. When
 * the document has no rooms, LoadTextParameters creates one room in its own transaction only to
 * read its parameters, then deletes it in a second transaction from a finally block. Both folder
 * commands open a picker seeded with the current path. CloseCommand calls the CloseWindow delegate
 * that the window assigns.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Core.Mvvm;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;

namespace data
{
    /// <summary>
    /// Backs the settings window; every field writes through to the shared
    /// ZalvovikSettings.ZalvovikDataSettings instance.
    /// </summary>
    public class DataViewModel : ObservableObject
    {
        private readonly Document _document;

        /// <summary>
        /// DataWindow assigns its Close method here; until then the delegate is null and Close does
        /// nothing.
        /// </summary>
        public Action CloseWindow { get; set; }
        public ZalvovikAppSettings Settings { get; }
        public ObservableCollection<string> Phases { get; }
        public ObservableCollection<string> TextParameters { get; }
        public ICommand SelectShpFolderCommand { get; }
        public ICommand SelectFamiliesFolderCommand { get; }
        public ICommand CloseCommand { get; }

        public DataViewModel(ExternalCommandData commandData)
        {
            _document = commandData.Application.ActiveUIDocument.Document;
            Settings = ZalvovikSettings.ZalvovikDataSettings;
            Phases = new ObservableCollection<string>(_document.Phases.Cast<Phase>().Select(p => p.Name));
            TextParameters = new ObservableCollection<string>(LoadTextParameters());
            SelectShpFolderCommand = new RelayCommand(SelectShpFolder);
            SelectFamiliesFolderCommand = new RelayCommand(SelectFamiliesFolder);
            CloseCommand = new RelayCommand(Close);
        }

        private string[] LoadTextParameters()
        {
            Room temporaryRoom = null;
            if (!new FilteredElementCollector(_document)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .Any())
            {
                using (var transaction = new Transaction(_document, "Создание временного помещения"))
                {
                    transaction.Start();
                    // NewRoom with a phase creates an unplaced room, which is enough to expose the
                    // room parameter set.
                    temporaryRoom = _document.Create.NewRoom(_document.Phases[0]);
                    transaction.Commit();
                }
            }

            try
            {
                // Only the first room's parameters are read. Distinct merges repeated definition
                // names, so two parameters both named Comments yield one entry, and the result is
                // sorted by the default string order.
                return new FilteredElementCollector(_document)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .FirstElement()
                    .Parameters.Cast<Parameter>()
                    .Where(IsTextParameter)
                    .Select(p => p.Definition.Name)
                    .Distinct()
                    .OrderBy(name => name)
                    .ToArray();
            }
            finally
            {
                // temporaryRoom is non-null only when this call created it, so rooms already in
                // the model are never deleted here.
                if (temporaryRoom != null)
                {
                    // A failed cleanup is swallowed so that the names already computed are still
                    // returned.
                    try
                    {
                        using (var transaction = new Transaction(_document, "Удаление временного помещения"))
                        {
                            transaction.Start();
                            _document.Delete(temporaryRoom.Id);
                            transaction.Commit();
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static bool IsTextParameter(Parameter parameter)
        {
            // Compares the definition's data type with the text spec, so numeric, yes/no and
            // element-id parameters fail the test.
            return parameter.Definition.GetDataType() == Autodesk.Revit.DB.SpecTypeId.String.Text;
        }

        private void SelectShpFolder()
        {
            string selectedPath = FolderPickerService.PickFolder(Settings.SHPFolderPath);
            // A null from a cancelled picker, or a blank path, leaves the stored folder unchanged;
            // the families picker follows the same rule.
            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                Settings.SHPFolderPath = selectedPath;
            }
        }

        private void SelectFamiliesFolder()
        {
            string selectedPath = FolderPickerService.PickFolder(Settings.FamiliesFolder);
            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                Settings.FamiliesFolder = selectedPath;
            }
        }

        private void Close()
        {
            CloseWindow?.Invoke();
        }
    }

}
