/*
 * Lists the shared parameter elements passed in by the caller, lets the user tick which ones to
 * remove, and deletes the ticked ones from the active document in one transaction. The constructor
 * fills ShPList with every row ticked and sets SelectAll's backing field to match, so the master
 * checkbox starts checked. Setting SelectAll copies its value into each row's Del flag.
 * DeleteCommand gathers the ticked ids, deletes them, reports a count and raises RequestClose so
 * the owning window can close itself.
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
        private UIApplication _rvtUiApp;
        private ExternalCommandData _commandData;
        private ObservableCollection<ShPInfo> _shpList;
        private bool _selectAll;
        private ICommand _deleteCommand;

        public ObservableCollection<ShPInfo> ShPList
        {
            get => _shpList;
            set { _shpList = value; OnPropertyChanged(nameof(ShPList)); }
        }

        public bool SelectAll
        {
            get => _selectAll;
            set
            {
                // Returning early on an unchanged value avoids a repeated PropertyChanged and a
                // second pass over every row.
                if (_selectAll == value) return;
                _selectAll = value;
                OnPropertyChanged(nameof(SelectAll));
                if (ShPList != null)
                {
                    foreach (ShPInfo sp in ShPList)
                        sp.Del = value;
                }
            }
        }

        /// <summary>
        /// The RelayCommand is created on first read and reused afterwards.
        /// </summary>
        public ICommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new RelayCommand(DeleteSelectedParameters));

        public DeleteShPViewModel(ExternalCommandData commandData, List<SharedParameterElement> sharedParameters)
        {
            _commandData = commandData;
            _rvtUiApp = commandData.Application;
            ShPList = new ObservableCollection<ShPInfo>();
            foreach (SharedParameterElement sp in sharedParameters)
            {
                ShPList.Add(new ShPInfo
                {
                    Name = sp.Name,
                    Guid = sp.GuidValue.ToString(),
                    Del = true,
                    Id = sp.Id
                });
            }
            // Set on the field, not the property, because the property setter would loop over rows
            // that are already all true.
            _selectAll = true;
        }

        private void DeleteSelectedParameters()
        {
            List<ElementId> idsToDelete = new List<ElementId>();
            foreach (ShPInfo sp in ShPList)
            {
                if (sp.Del)
                    idsToDelete.Add(sp.Id);
            }

            using (Transaction trans = new Transaction(_rvtUiApp.ActiveUIDocument.Document, "Удаление общих параметров"))
            {
                trans.Start();
                _rvtUiApp.ActiveUIDocument.Document.Delete(idsToDelete);
                trans.Commit();
            }
            // The count shown is the number of ticked rows; the collection returned by Delete is
            // not used.
            TaskDialog.Show("Результат", $"Удалено {idsToDelete.Count} общих параметров");
            RequestClose?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler RequestClose;
    }
}
