/*
 * Shows the project's shared parameter elements as a checkable list and deletes the checked ones
 * from the active document. The constructor turns each SharedParameterElement into a ShPInfo row
 * with every row checked. It sets the SelectAll backing field directly, so no notification or loop
 * runs at startup. DeleteCommand lazily wraps DeleteSelectedParameters, which gathers the checked
 * ids, deletes them in one transaction, reports the count and raises RequestClose so the window
 * can close itself.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core.Mvvm;
using DeleteShP.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace DeleteShP.ViewModels
{
    public class DeleteShPViewModel : ObservableObject
    {
        UIApplication _rvtUiApp;
        ExternalCommandData _commandData;



        private ObservableCollection<ShPInfo> _shpList;
        public ObservableCollection<ShPInfo> ShPList
        {
            get => _shpList;
            set
            {
                _shpList = value;
                OnPropertyChanged(nameof(ShPList));
            }
        }

        private bool _selectAll;
        public bool SelectAll
        {
            get => _selectAll;
            set
            {
                // Only a real change does anything: setting SelectAll to its current value leaves
                // the rows as the user left them, while a toggle writes the new value into every
                // row's Del flag.
                if (_selectAll != value)
                {
                    _selectAll = value;
                    OnPropertyChanged(nameof(SelectAll));
                    if (ShPList != null)
                    {
                        foreach (var param in ShPList)
                        {
                            param.Del = value;
                        }
                    }
                }
            }
        }
        private ICommand? _deleteCommand;
        public ICommand DeleteCommand => _deleteCommand ??= new RelayCommand(DeleteSelectedParameters);

        public DeleteShPViewModel(ExternalCommandData commandData, List<SharedParameterElement> sharedParameters)
        {
            _commandData = commandData;
            _rvtUiApp = commandData.Application;
            ShPList = new ObservableCollection<ShPInfo>();
            foreach (SharedParameterElement sp in sharedParameters)
            {
                ShPList.Add(new ShPInfo()
                {
                    Name = sp.Name,
                    Guid = sp.GuidValue.ToString(),
                    Del = true,
                    Id = sp.Id
                });
            }



            _selectAll = true;
        }

        private void DeleteSelectedParameters()
        {
            List<ElementId> delElementsIds = new List<ElementId>();
            foreach (ShPInfo param in ShPList)
            {
                if (param.Del == true)
                    delElementsIds.Add(param.Id);
            }
            // All deletions share one transaction, which model changes need under manual
            // transaction mode. The count shown afterwards is the number of ids requested, so
            // three checked rows report 3.
            using (Transaction trans = new Transaction(_rvtUiApp.ActiveUIDocument.Document, "Удаление общих параметров"))
            {
                trans.Start();


                _rvtUiApp.ActiveUIDocument.Document.Delete(delElementsIds);

                trans.Commit();
            }
            TaskDialog.Show("Результат", $"Удалено {delElementsIds.Count} общих параметров");
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler? RequestClose;
    }
}
