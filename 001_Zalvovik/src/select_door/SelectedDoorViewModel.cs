/*
 * Backs the dialog that edits one selected door: it mirrors the state held by SelectedDoorService
 * in bindable lists and properties and sends each user change back. Every change takes the same
 * path. A setter stores the value and sends it to the service, then Refresh reads the whole state
 * back and overwrites all properties. The _isRefreshing flag keeps those writes from being sent
 * again. Apply, Skip and Cancel report through CloseWindow and RetryRequested how the command's
 * loop goes on.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;

namespace select_door
{
    public class SelectedDoorViewModel : Core.Mvvm.ObservableObject
    {
        private readonly SelectedDoorService _service;
        /// <summary>
        /// True while Refresh copies the service state into the properties. Every setter that talks
        /// to the service checks it, so values written by Refresh are not sent back. Sending them
        /// back would call Refresh again without end.
        /// </summary>
        private bool _isRefreshing;

        private string _description;
        private string _furnitureDescription;
        private string _trimDescription;
        private string _fireLabel;
        private string _selectedMaterial;
        private string _selectedNalichnik;
        private string _selectedDobor;
        private string _selectedMechanism;
        private string _selectedCilinder;
        private string _selectedPetli;
        private string _selectedFireRating;
        private string _otkosOption;
        private int _outInner;
        private bool _isGlazed;
        private bool _hasCloser;
        private bool _hasSeal;
        private bool _hasThreshold;
        private bool _hasAntipanic;
        private bool _isWetResistant;
        private string _note;
        /// <summary>
        /// These are the texts of the add fields, preset to prompt text. Each Add command passes
        /// the current text to the matching service method.
        /// </summary>
        private string _newMaterial = "Новый тип материала";
        private string _newNalichnik = "Добавить новый тип наличников";
        private string _newDobor = "Добавить новый тип доборов";
        private string _newMechanism = "Добавить новый тип замка";
        private string _newCilinder = "Добавить новый тип циллиндра";
        private string _newPetli = "Добавить новый тип петель";

        public SelectedDoorViewModel(SelectedDoorService service)
        {
            _service = service;
            MaterialItems = new ObservableCollection<string>();
            NalichnikItems = new ObservableCollection<string>();
            DoborItems = new ObservableCollection<string>();
            MechanismItems = new ObservableCollection<string>();
            CilinderItems = new ObservableCollection<string>();
            PetliItems = new ObservableCollection<string>();
            FireRatingItems = new ObservableCollection<string>();
            // The three fixed choices. The chosen text itself is what the OtkosOption setter
            // passes to the service.
            OtkosOptions = new ObservableCollection<string>
            {
                "Наличники снаружи и внутри",
                "Наличники снаружи и внутри, доборы",
                "Наличники снаружи, внутри отделка откоса"
            };
            // Each choice pairs an int Value, 1 or 2, with its display Title.
            OutInnerOptions = new ObservableCollection<SelectedDoorChoice>
            {
                new SelectedDoorChoice { Value = 1, Title = "наружный" },
                new SelectedDoorChoice { Value = 2, Title = "внутренний" }
            };

            ApplyCommand = new Core.Mvvm.RelayCommand(Apply);
            SkipCommand = new Core.Mvvm.RelayCommand(Skip);
            // Cancel closes with false and leaves RetryRequested false, with no service call.
            CancelCommand = new Core.Mvvm.RelayCommand(() => CloseWindow?.Invoke(false));
            // Each add command passes its field's current text to the service and then reloads the
            // state, so the new item appears in its list.
            AddMaterialCommand = new Core.Mvvm.RelayCommand(() => AddItem(NewMaterial, _service.AddMaterial, Refresh));
            AddNalichnikCommand = new Core.Mvvm.RelayCommand(() => AddItem(NewNalichnik, _service.AddNalichnik, Refresh));
            AddDoborCommand = new Core.Mvvm.RelayCommand(() => AddItem(NewDobor, _service.AddDobor, Refresh));
            AddMechanismCommand = new Core.Mvvm.RelayCommand(() => AddItem(NewMechanism, _service.AddMechanism, Refresh));
            AddCilinderCommand = new Core.Mvvm.RelayCommand(() => AddItem(NewCilinder, _service.AddCilinder, Refresh));
            AddPetliCommand = new Core.Mvvm.RelayCommand(() => AddItem(NewPetli, _service.AddPetli, Refresh));

            // The collections must exist before this first Refresh, which fills them and all
            // properties from the service.
            Refresh();
        }

        public Action<bool> CloseWindow { get; set; }
        /// <summary>
        /// Set by Apply and Skip. The command opens the dialog again only when this is true and the
        /// dialog returned true.
        /// </summary>
        public bool RetryRequested { get; private set; }

        public ObservableCollection<string> MaterialItems { get; }
        public ObservableCollection<string> NalichnikItems { get; }
        public ObservableCollection<string> DoborItems { get; }
        public ObservableCollection<string> MechanismItems { get; }
        public ObservableCollection<string> CilinderItems { get; }
        public ObservableCollection<string> PetliItems { get; }
        public ObservableCollection<string> FireRatingItems { get; }
        public ObservableCollection<string> OtkosOptions { get; }
        public ObservableCollection<SelectedDoorChoice> OutInnerOptions { get; }

        public ICommand ApplyCommand { get; }
        public ICommand SkipCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand AddMaterialCommand { get; }
        public ICommand AddNalichnikCommand { get; }
        public ICommand AddDoborCommand { get; }
        public ICommand AddMechanismCommand { get; }
        public ICommand AddCilinderCommand { get; }
        public ICommand AddPetliCommand { get; }

        public string Description
        {
            get => _description;
            // The four description properties have private setters, so only Refresh fills them,
            // from the service state.
            private set { _description = value; OnPropertyChanged(nameof(Description)); }
        }

        public string FurnitureDescription
        {
            get => _furnitureDescription;
            private set { _furnitureDescription = value; OnPropertyChanged(nameof(FurnitureDescription)); }
        }

        public string TrimDescription
        {
            get => _trimDescription;
            private set { _trimDescription = value; OnPropertyChanged(nameof(TrimDescription)); }
        }

        public string FireLabel
        {
            get => _fireLabel;
            private set { _fireLabel = value; OnPropertyChanged(nameof(FireLabel)); }
        }

        public string SelectedMaterial
        {
            get => _selectedMaterial;
            set => SetSelection(ref _selectedMaterial, value, _service.SelectMaterial);
        }

        public string SelectedNalichnik
        {
            get => _selectedNalichnik;
            set => SetSelection(ref _selectedNalichnik, value, _service.SelectNalichnik);
        }

        public string SelectedDobor
        {
            get => _selectedDobor;
            set => SetSelection(ref _selectedDobor, value, _service.SelectDobor);
        }

        public string SelectedMechanism
        {
            get => _selectedMechanism;
            set => SetSelection(ref _selectedMechanism, value, _service.SelectMechanism);
        }

        public string SelectedCilinder
        {
            get => _selectedCilinder;
            set => SetSelection(ref _selectedCilinder, value, _service.SelectCilinder);
        }

        public string SelectedPetli
        {
            get => _selectedPetli;
            set => SetSelection(ref _selectedPetli, value, _service.SelectPetli);
        }

        /// <summary>
        /// Unlike the other selections, the fire rating is not sent on its own. It goes out as one
        /// of the operation options, together with the six flags.
        /// </summary>
        public string SelectedFireRating
        {
            get => _selectedFireRating;
            set
            {
                _selectedFireRating = value;
                OnPropertyChanged(nameof(SelectedFireRating));
                PushOperationOptions();
            }
        }

        /// <summary>
        /// A user change is sent to the service and the whole state is reloaded, so descriptions
        /// and lists that depend on this choice update at once.
        /// </summary>
        public string OtkosOption
        {
            get => _otkosOption;
            set
            {
                _otkosOption = value;
                OnPropertyChanged(nameof(OtkosOption));
                if (!_isRefreshing)
                {
                    _service.SetOtkosOption(value);
                    Refresh();
                }
            }
        }

        /// <summary>
        /// Same pattern as OtkosOption: outside Refresh, the new value goes to the service and the
        /// state is reloaded.
        /// </summary>
        public int OutInner
        {
            get => _outInner;
            set
            {
                _outInner = value;
                OnPropertyChanged(nameof(OutInner));
                if (!_isRefreshing)
                {
                    _service.SetOutInner(value);
                    Refresh();
                }
            }
        }

        public bool IsGlazed
        {
            get => _isGlazed;
            set { _isGlazed = value; OnPropertyChanged(nameof(IsGlazed)); PushOperationOptions(); }
        }

        public bool HasCloser
        {
            get => _hasCloser;
            set { _hasCloser = value; OnPropertyChanged(nameof(HasCloser)); PushOperationOptions(); }
        }

        public bool HasSeal
        {
            get => _hasSeal;
            set { _hasSeal = value; OnPropertyChanged(nameof(HasSeal)); PushOperationOptions(); }
        }

        public bool HasThreshold
        {
            get => _hasThreshold;
            set { _hasThreshold = value; OnPropertyChanged(nameof(HasThreshold)); PushOperationOptions(); }
        }

        public bool HasAntipanic
        {
            get => _hasAntipanic;
            set { _hasAntipanic = value; OnPropertyChanged(nameof(HasAntipanic)); PushOperationOptions(); }
        }

        public bool IsWetResistant
        {
            get => _isWetResistant;
            set { _isWetResistant = value; OnPropertyChanged(nameof(IsWetResistant)); PushOperationOptions(); }
        }

        public string Note
        {
            get => _note;
            set
            {
                _note = value;
                OnPropertyChanged(nameof(Note));
                if (!_isRefreshing)
                {
                    _service.SetNote(value);
                    Refresh();
                }
            }
        }

        public string NewMaterial
        {
            get => _newMaterial;
            set { _newMaterial = value; OnPropertyChanged(nameof(NewMaterial)); }
        }

        public string NewNalichnik
        {
            get => _newNalichnik;
            set { _newNalichnik = value; OnPropertyChanged(nameof(NewNalichnik)); }
        }

        public string NewDobor
        {
            get => _newDobor;
            set { _newDobor = value; OnPropertyChanged(nameof(NewDobor)); }
        }

        public string NewMechanism
        {
            get => _newMechanism;
            set { _newMechanism = value; OnPropertyChanged(nameof(NewMechanism)); }
        }

        public string NewCilinder
        {
            get => _newCilinder;
            set { _newCilinder = value; OnPropertyChanged(nameof(NewCilinder)); }
        }

        public string NewPetli
        {
            get => _newPetli;
            set { _newPetli = value; OnPropertyChanged(nameof(NewPetli)); }
        }

        /// <summary>
        /// Writes the pending changes through the service, then closes with true and asks for
        /// another pass. Skip does the same without writing.
        /// </summary>
        private void Apply()
        {
            _service.ApplyChanges();
            RetryRequested = true;
            CloseWindow?.Invoke(true);
        }

        private void Skip()
        {
            RetryRequested = true;
            CloseWindow?.Invoke(true);
        }

        /// <summary>
        /// All seven values go to the service in one call, so changing one flag also resends the
        /// others as they stand. For example, ticking HasCloser also sends the current IsGlazed,
        /// HasSeal and the rest.
        /// </summary>
        private void PushOperationOptions()
        {
            if (_isRefreshing) return;
            _service.SetOperationOptions(
                IsGlazed,
                HasCloser,
                HasSeal,
                HasThreshold,
                HasAntipanic,
                IsWetResistant,
                SelectedFireRating);
            Refresh();
        }

        /// <summary>
        /// CallerMemberName fills propertyName with the calling setter's name, such as
        /// SelectedMaterial, so one helper serves all six selection properties.
        /// </summary>
        private void SetSelection(ref string storage, string value, Action<string> serviceAction, [CallerMemberName] string propertyName = null)
        {
            storage = value;
            OnPropertyChanged(propertyName);
            if (!_isRefreshing)
            {
                serviceAction(value);
                Refresh();
            }
        }

        /// <summary>
        /// Reads a full snapshot from the service and overwrites every list and property with it.
        /// The view then shows what the service holds after each change.
        /// </summary>
        private void Refresh()
        {
            _isRefreshing = true;
            // The finally block clears the flag even if reading the state or a setter throws. If
            // the flag stayed set, every later user edit would be kept from the service.
            try
            {
                var state = _service.GetState();
                // Lists are refilled before the selections are assigned, so each list already
                // holds the value its selection gets below.
                Replace(MaterialItems, state.MaterialItems);
                Replace(NalichnikItems, state.NalichnikItems);
                Replace(DoborItems, state.DoborItems);
                Replace(MechanismItems, state.MechanismItems);
                Replace(CilinderItems, state.CilinderItems);
                Replace(PetliItems, state.PetliItems);
                Replace(FireRatingItems, state.FireRatingItems);

                Description = state.Description;
                FurnitureDescription = state.FurnitureDescription;
                TrimDescription = state.TrimDescription;
                FireLabel = state.FireLabel;
                // These assignments go through the public setters. With the flag set, the setters
                // raise change notifications but make no service call and start no nested Refresh.
                SelectedMaterial = state.SelectedMaterial;
                SelectedNalichnik = state.SelectedNalichnik;
                SelectedDobor = state.SelectedDobor;
                SelectedMechanism = state.SelectedMechanism;
                SelectedCilinder = state.SelectedCilinder;
                SelectedPetli = state.SelectedPetli;
                SelectedFireRating = state.SelectedFireRating;
                OtkosOption = state.OtkosOption;
                OutInner = state.OutInner;
                IsGlazed = state.IsGlazed;
                HasCloser = state.HasCloser;
                HasSeal = state.HasSeal;
                HasThreshold = state.HasThreshold;
                HasAntipanic = state.HasAntipanic;
                IsWetResistant = state.IsWetResistant;
                Note = state.Note;
            }
            finally
            {
                _isRefreshing = false;
            }
        }

        /// <summary>
        /// Clears the target, then refills it with the source minus null or blank entries and
        /// duplicates, keeping first occurrences in order. For example, A, empty, B, A, space
        /// becomes A, B.
        /// </summary>
        private static void Replace(ObservableCollection<string> target, System.Collections.Generic.IEnumerable<string> source)
        {
            target.Clear();
            foreach (string item in source.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())
                target.Add(item);
        }

        /// <summary>
        /// Blank or null text is ignored, with no service call and no reload.
        /// </summary>
        private static void AddItem(string value, Action<string> addAction, Action refresh)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            addAction(value);
            refresh();
        }
    }
}
