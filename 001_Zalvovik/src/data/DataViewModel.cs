/*
 * Backs the data settings window by exposing the shared settings object, the document's phase
 * names and the names of text-typed room parameters for the view to bind to. Both lists are filled
 * once in the constructor and are not refreshed later. The folder commands go through
 * FolderPickerService and write the choice into Settings, which persists it. CloseCommand calls
 * whatever CloseWindow delegate the window has assigned.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Core.Mvvm;
using Microsoft.Win32;

namespace data
{
    public class DataViewModel : ObservableObject
    {
        private readonly Document _document;

        /// <summary>
        /// DataWindow sets this to its Close method; while it is null, CloseCommand does nothing.
        /// </summary>
        public Action? CloseWindow { get; set; }
        public ZalvovikAppSettings Settings { get; }
        public ObservableCollection<string> Phases { get; }
        public ObservableCollection<string> TextParameters { get; }

        public System.Windows.Input.ICommand SelectShpFolderCommand { get; }
        public System.Windows.Input.ICommand SelectFamiliesFolderCommand { get; }
        public System.Windows.Input.ICommand CloseCommand { get; }

        public DataViewModel(ExternalCommandData commandData)
        {
            _document = commandData.Application.ActiveUIDocument.Document;
            // This is the shared static settings instance, so edits made here are seen by every
            // other user of ZalvovikSettings.
            Settings = ZalvovikSettings.ZalvovikDataSettings;

            Phases = new ObservableCollection<string>(
                _document.Phases.Cast<Phase>().Select(p => p.Name));

            TextParameters = new ObservableCollection<string>(LoadTextParameters());

            SelectShpFolderCommand = new RelayCommand(SelectShpFolder);
            SelectFamiliesFolderCommand = new RelayCommand(SelectFamiliesFolder);
            CloseCommand = new RelayCommand(Close);
        }

        /// <summary>
        /// Room parameters can only be read from an existing room element. When the model has none,
        /// an unplaced room is created in the first phase, read, and then deleted again.
        /// </summary>
        private string[] LoadTextParameters()
        {
            Room? tempRoom = null;
            var existingRoom = new FilteredElementCollector(_document)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .FirstOrDefault();

            if (existingRoom == null)
            {
                using (Transaction tx = new Transaction(_document, "Создание временного помещения"))
                {
                    tx.Start();
                    tempRoom = _document.Create.NewRoom(_document.Phases[0]);
                    tx.Commit();
                }
            }

            try
            {
                // This second query returns the first room found, which is the temporary one only
                // when no room existed before.
                var collector = new FilteredElementCollector(_document)
                    .OfCategory(BuiltInCategory.OST_Rooms)
                    .FirstElement();

                // Duplicate definition names collapse into one entry and the rest are sorted with
                // the default string comparer, so two parameters both named Comments yield a
                // single Comments.
                return collector.Parameters
                    .Cast<Parameter>()
                    .Where(IsTextParameter)
                    .Select(p => p.Definition.Name)
                    .Distinct()
                    .OrderBy(name => name)
                    .ToArray();
            }
            finally
            {
                // Removal uses its own transaction and swallows any failure, so a room that cannot
                // be deleted stays in the model without interrupting the window.
                if (tempRoom != null)
                {
                    try
                    {
                        using var tx = new Transaction(_document, "Удаление временного помещения");
                        tx.Start();
                        _document.Delete(tempRoom.Id);
                        tx.Commit();
                    }
                    catch { /* Не удалось удалить временное помещение */ }
                }
            }
        }

        private static bool IsTextParameter(Parameter parameter)
        {
            return parameter.Definition.GetDataType() == SpecTypeId.String.Text;
        }

        private void SelectShpFolder()
        {
            string? selectedPath = FolderPickerService.PickFolder(Settings.SHPFolderPath);
            // A cancelled dialog returns null, so the stored folder is kept.
            if (!string.IsNullOrWhiteSpace(selectedPath))
            {
                Settings.SHPFolderPath = selectedPath;
            }
        }

        private void SelectFamiliesFolder()
        {
            string? selectedPath = FolderPickerService.PickFolder(Settings.FamiliesFolder);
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
