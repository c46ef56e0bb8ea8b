/*
 * Backs a room settings dialog by copying option lists and saved choices out of one Main_Pref
 * object and exposing them for binding. Before any model action runs, it writes validated values
 * back into that same object. Numeric fields are kept as raw text so any input can be typed; every
 * model command stays disabled until all texts parse and the required selections exist. Each
 * action command first calls ApplyOptions, then hands the shared Main_Pref to MainAction or
 * MarksActions. Choosing a view family type re-reads its default template, which can lock scale
 * and visual settings. The window closes through the CloseWindow callback it assigns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Core.Mvvm;

namespace razvertki
{
    public class RazvertkiViewModel :ObservableObject
    {
        private readonly UIApplication _uiApplication;
        private readonly Document _document;
        private readonly Main_Pref _mainPref;

        private MainClasses.TitleProp _selectedTitleBlock;
        private MainClasses.TitleProp _selectedViewportType;
        private MainClasses.TitleProp _selectedTextType;
        private MainClasses.DetailProp _selectedDetailLevel;
        private MainClasses.DisplayStyleProp _selectedDisplayStyle;
        private MainClasses.TitleProp _selectedSheet;
        private MainClasses.TitleProp _selectedViewFamilyType;
        private bool _useNewSheet;

        private int _scale;
        private string _scaleText;
        private string _roomPaddingText;
        private string _leftPaddingText;
        private string _marksPaddingText;
        private string _toleranceText;
        private string _bottomRoomOffsetText;
        private string _topRoomOffsetText;
        private string _prefix;
        private bool _canEditScale = true;
        private bool _canEditVisualSettings = true;

        /// <summary>
        /// Main_Pref is both the source of the initial state and the target that ApplyOptions
        /// mutates in place, so the actions see the user's edits through the same object.
        /// </summary>
        public RazvertkiViewModel(UIApplication uiApplication, Main_Pref mainPref)
        {
            _uiApplication = uiApplication;
            _document = uiApplication.ActiveUIDocument.Document;
            _mainPref = mainPref;

            RoomName = _mainPref.room.Name;
            RoomInformation = _mainPref.RoomInformation;
            TitleBlocks = _mainPref.titles;
            ViewportTypes = _mainPref.viewports;
            TextTypes = _mainPref.texttypes;
            DetailLevels = _mainPref.viewdetails;
            DisplayStyles = _mainPref.displayStyles;
            Sheets = _mainPref.sheets_in_project;
            ViewFamilyTypes = _mainPref.viewfamilytypes;

            // A saved name that no longer matches falls back to the first list item; an empty list
            // leaves the selection null, which keeps every model command disabled.
            _selectedTitleBlock = SelectByName(TitleBlocks, _mainPref.TitleName);
            _selectedViewportType = SelectByName(ViewportTypes, _mainPref.ViewportName);
            _selectedTextType = SelectByName(TextTypes, _mainPref.TextTypeName);
            _selectedDetailLevel = SelectByName(DetailLevels, _mainPref.ViewDetailName);
            _selectedDisplayStyle = SelectByName(DisplayStyles, _mainPref.DisplayStyleName);
            _selectedSheet = SelectByName(Sheets, _mainPref.ExistinfSheetName);
            _selectedViewFamilyType = SelectByName(ViewFamilyTypes, _mainPref.ViewFamilyTypeName);
            _useNewSheet = _mainPref.UseNewSheet;

            // Clamped so the positive-integer rule on ScaleText passes from the start; for example
            // a saved Scale of 0 shows as "1".
            _scale = Math.Max(_mainPref.Scale, 1);
            ScaleText = _scale.ToString(CultureInfo.CurrentCulture);
            // Texts are formatted with the current culture because TryParseSignedInteger parses
            // them back with that same culture.
            RoomPaddingText = _mainPref.RoomPadding.ToString(CultureInfo.CurrentCulture);
            LeftPaddingText = _mainPref.LeftPadding.ToString(CultureInfo.CurrentCulture);
            MarksPaddingText = _mainPref.MarksPadding.ToString(CultureInfo.CurrentCulture);
            ToleranceText = _mainPref.Tolerance.ToString(CultureInfo.CurrentCulture);
            BottomRoomOffsetText = _mainPref.NizPomeshenia.ToString(CultureInfo.CurrentCulture);
            TopRoomOffsetText = _mainPref.VerhPomeschenia.ToString(CultureInfo.CurrentCulture);
            _prefix = _mainPref.Prefix;

            // All five model commands share one enable rule, so they become available or
            // unavailable together.
            CreateElevationsCommand = new RelayCommand(CreateElevations, CanExecuteModelAction);
            PlaceMarksCommand = new RelayCommand(PlaceMarks, CanExecuteModelAction);
            DeleteMarksCommand = new RelayCommand(DeleteMarks, CanExecuteModelAction);
            MoveMarksClockwiseCommand = new RelayCommand(MoveMarksClockwise, CanExecuteModelAction);
            MoveMarksCounterClockwiseCommand = new RelayCommand(MoveMarksCounterClockwise, CanExecuteModelAction);
            CancelCommand = new RelayCommand(Cancel, null);

            // Runs after the fields are set so that the initial view family type can lock controls
            // and replace ScaleText with the template's scale.
            UpdateSectionTemplateState();
        }

        /// <summary>
        /// Assigned by the window; true means the dialog finished with a result (after
        /// CreateElevations), false means it was cancelled.
        /// </summary>
        public Action<bool> CloseWindow { get; set; }

        public string RoomName { get; }

        public string RoomInformation { get; }

        public IList<MainClasses.TitleProp> TitleBlocks { get; }

        public IList<MainClasses.TitleProp> ViewportTypes { get; }

        public IList<MainClasses.TitleProp> TextTypes { get; }

        public IList<MainClasses.DetailProp> DetailLevels { get; }

        public IList<MainClasses.DisplayStyleProp> DisplayStyles { get; }

        public IList<MainClasses.TitleProp> Sheets { get; }

        public IList<MainClasses.TitleProp> ViewFamilyTypes { get; }

        public MainClasses.TitleProp SelectedTitleBlock
        {
            get => _selectedTitleBlock;
            set
            {
                _selectedTitleBlock = value;
                OnPropertyChanged(nameof(SelectedTitleBlock));
            }
        }

        public MainClasses.TitleProp SelectedViewportType
        {
            get => _selectedViewportType;
            set
            {
                _selectedViewportType = value;
                OnPropertyChanged(nameof(SelectedViewportType));
            }
        }

        public MainClasses.TitleProp SelectedTextType
        {
            get => _selectedTextType;
            set
            {
                _selectedTextType = value;
                OnPropertyChanged(nameof(SelectedTextType));
            }
        }

        public MainClasses.DetailProp SelectedDetailLevel
        {
            get => _selectedDetailLevel;
            set
            {
                _selectedDetailLevel = value;
                OnPropertyChanged(nameof(SelectedDetailLevel));
            }
        }

        public MainClasses.DisplayStyleProp SelectedDisplayStyle
        {
            get => _selectedDisplayStyle;
            set
            {
                _selectedDisplayStyle = value;
                OnPropertyChanged(nameof(SelectedDisplayStyle));
            }
        }

        public MainClasses.TitleProp SelectedSheet
        {
            get => _selectedSheet;
            set
            {
                _selectedSheet = value;
                OnPropertyChanged(nameof(SelectedSheet));
            }
        }

        public MainClasses.TitleProp SelectedViewFamilyType
        {
            get => _selectedViewFamilyType;
            set
            {
                _selectedViewFamilyType = value;
                OnPropertyChanged(nameof(SelectedViewFamilyType));
                // A different view family type can bring a different default template, so the
                // locks and the scale are re-evaluated.
                UpdateSectionTemplateState();
            }
        }

        /// <summary>
        /// UseExistingSheet, CanSelectSheet and CanSelectTitleBlock are computed from this flag
        /// without backing fields, so their change notices are raised here.
        /// </summary>
        public bool UseNewSheet
        {
            get => _useNewSheet;
            set
            {
                _useNewSheet = value;
                OnPropertyChanged(nameof(UseNewSheet));
                OnPropertyChanged(nameof(UseExistingSheet));
                OnPropertyChanged(nameof(CanSelectSheet));
                OnPropertyChanged(nameof(CanSelectTitleBlock));
            }
        }

        public bool UseExistingSheet
        {
            // Inverse view of UseNewSheet for a second radio button; setting it routes through the
            // UseNewSheet setter.
            get => !UseNewSheet;
            set
            {
                UseNewSheet = !value;
                OnPropertyChanged(nameof(UseExistingSheet));
            }
        }

        /// <summary>
        /// False when the project has no sheets, even in existing-sheet mode; SelectedSheet is then
        /// null and the model commands stay disabled.
        /// </summary>
        public bool CanSelectSheet => !UseNewSheet && Sheets.Any();

        public bool CanSelectTitleBlock => UseNewSheet;

        public bool CanEditScale
        {
            // Only UpdateSectionTemplateState changes this, when a template controls the view
            // scale.
            get => _canEditScale;
            private set
            {
                _canEditScale = value;
                OnPropertyChanged(nameof(CanEditScale));
            }
        }

        public bool CanEditVisualSettings
        {
            get => _canEditVisualSettings;
            private set
            {
                _canEditVisualSettings = value;
                OnPropertyChanged(nameof(CanEditVisualSettings));
            }
        }

        /// <summary>
        /// Stored as raw text so half-typed or invalid numbers can be shown; parsing happens only
        /// in HasValidNumericInput and TryReadNumericOptions.
        /// </summary>
        public string ScaleText
        {
            get => _scaleText;
            set => SetNumericText(ref _scaleText, value);
        }

        public string RoomPaddingText
        {
            get => _roomPaddingText;
            set => SetNumericText(ref _roomPaddingText, value);
        }

        public string LeftPaddingText
        {
            get => _leftPaddingText;
            set => SetNumericText(ref _leftPaddingText, value);
        }

        public string MarksPaddingText
        {
            get => _marksPaddingText;
            set => SetNumericText(ref _marksPaddingText, value);
        }

        public string ToleranceText
        {
            get => _toleranceText;
            set => SetNumericText(ref _toleranceText, value);
        }

        public string BottomRoomOffsetText
        {
            get => _bottomRoomOffsetText;
            set => SetNumericText(ref _bottomRoomOffsetText, value);
        }

        public string TopRoomOffsetText
        {
            get => _topRoomOffsetText;
            set => SetNumericText(ref _topRoomOffsetText, value);
        }

        public string Prefix
        {
            get => _prefix;
            set
            {
                _prefix = value;
                OnPropertyChanged(nameof(Prefix));
            }
        }

        public ICommand CreateElevationsCommand { get; }

        public ICommand PlaceMarksCommand { get; }

        public ICommand DeleteMarksCommand { get; }

        public ICommand MoveMarksClockwiseCommand { get; }

        public ICommand MoveMarksCounterClockwiseCommand { get; }

        public ICommand CancelCommand { get; }

        /// <summary>
        /// The sheet rule depends on the mode: with UseNewSheet true a title block must be chosen,
        /// and with false an existing sheet must be chosen.
        /// </summary>
        private bool CanExecuteModelAction()
        {
            return SelectedViewportType != null &&
                   SelectedTextType != null &&
                   SelectedViewFamilyType != null &&
                   SelectedDetailLevel != null &&
                   SelectedDisplayStyle != null &&
                   HasValidNumericInput() &&
                   (UseNewSheet
                       ? SelectedTitleBlock != null
                       : SelectedSheet != null);
        }

        /// <summary>
        /// The window is closed with true only after the main action returns; on an exception the
        /// message is shown and the dialog stays open with the options already written to
        /// Main_Pref.
        /// </summary>
        private void CreateElevations()
        {
            if (!ApplyOptions())
                return;

            try
            {
                var mainAction = new MainAction();
                mainAction.MainActionExecute(_uiApplication, _mainPref);
                CloseWindow?.Invoke(true);
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Ошибка", ex.Message);
            }
        }

        /// <summary>
        /// The mark commands keep the dialog open so several mark operations can follow, and they
        /// catch nothing here; an exception escaping them reaches the window's dispatcher handler.
        /// </summary>
        private void PlaceMarks()
        {
            if (!ApplyOptions())
                return;

            var action = new MarksActions();
            action.PlaceMarks(_uiApplication, _mainPref);
        }

        private void DeleteMarks()
        {
            if (!ApplyOptions())
                return;

            var action = new MarksActions();
            action.DeleteMarks(_uiApplication, _mainPref);
        }

        private void MoveMarksClockwise()
        {
            if (!ApplyOptions())
                return;

            var action = new MarksActions();
            action.MoveMarks(_uiApplication, _mainPref);
        }

        private void MoveMarksCounterClockwise()
        {
            if (!ApplyOptions())
                return;

            var action = new MarksActions();
            action.MoveMarksCounterClock(_uiApplication, _mainPref);
        }

        /// <summary>
        /// Validation and writing are split: if any field fails, the user gets one dialog listing
        /// all bad fields and Main_Pref is left untouched.
        /// </summary>
        private bool ApplyOptions()
        {
            if (!TryReadNumericOptions(
                    out var toleranceValue,
                    out var roomPaddingValue,
                    out var topOffsetValue,
                    out var bottomOffsetValue,
                    out var scaleValue,
                    out var leftPaddingValue,
                    out var marksPaddingValue))
            {
                return false;
            }

            // A zero tolerance only triggers a warning and does not stop the action.
            if (toleranceValue == 0)
                TaskDialog.Show("Предупреждение!", "При моделировании могут возникнуть границы помещения очень небольшого размера. Команда будет пытаться построить разрезы по этим границам, что может привести к ошибкам. Крайне не рекомендуется ставить значение допуска 0.");

            _mainPref.UseNewSheet = UseNewSheet;
            ApplySelectedItems();
            _mainPref.Tolerance = toleranceValue;
            _mainPref.RoomPadding = roomPaddingValue;
            _mainPref.VerhPomeschenia = topOffsetValue;
            _mainPref.NizPomeshenia = bottomOffsetValue;
            _mainPref.Scale = scaleValue;
            _mainPref.LeftPadding = leftPaddingValue;
            _mainPref.MarksPadding = marksPaddingValue;
            // A null prefix is stored as an empty string.
            _mainPref.Prefix = Prefix ?? string.Empty;
            return true;
        }

        /// <summary>
        /// CallerMemberName supplies the calling property, for example "ScaleText" from its setter.
        /// Null becomes an empty string, which fails parsing. CommandManager is then asked to raise
        /// RequerySuggested so commands that listen to it re-check CanExecute while the user types.
        /// </summary>
        private void SetNumericText(ref string target, string value, [CallerMemberName] string propertyName = "")
        {
            target = value ?? string.Empty;
            OnPropertyChanged(propertyName);
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Applies the same rule to each field as TryReadNumericOptions but shows no message; the
        /// two must be changed together or the buttons and the apply step will disagree.
        /// </summary>
        private bool HasValidNumericInput()
        {
            return TryParseNonNegativeInteger(ToleranceText, true, out _) &&
                   TryParseNonNegativeInteger(RoomPaddingText, true, out _) &&
                   TryParsePositiveInteger(ScaleText, out _) &&
                   TryParseNonNegativeInteger(LeftPaddingText, true, out _) &&
                   TryParseNonNegativeInteger(MarksPaddingText, true, out _) &&
                   TryParseSignedInteger(BottomRoomOffsetText, out _) &&
                   TryParseSignedInteger(TopRoomOffsetText, out _);
        }

        /// <summary>
        /// Every field is checked, even after a failure, so the message lists every invalid label
        /// at once. The out values are still assigned on failure, as int.TryParse sets 0.
        /// </summary>
        private bool TryReadNumericOptions(out int tolerance, out int roomPadding, out int topRoomOffset, out int bottomRoomOffset, out int scale, out int leftPadding, out int marksPadding)
        {
            var invalidFields = new List<string>();

            if (!TryParseNonNegativeInteger(ToleranceText, true, out tolerance))
                invalidFields.Add("Игнорировать границы меньше, мм");

            if (!TryParseNonNegativeInteger(RoomPaddingText, true, out roomPadding))
                invalidFields.Add("Отступ разрезов от границы помещения, мм");

            if (!TryParsePositiveInteger(ScaleText, out scale))
                invalidFields.Add("Масштаб вида");

            if (!TryParseNonNegativeInteger(LeftPaddingText, true, out leftPadding))
                invalidFields.Add("Отступ развертки от левого края листа, мм");

            if (!TryParseNonNegativeInteger(MarksPaddingText, true, out marksPadding))
                invalidFields.Add("Отступ меток от низа разверток, мм");

            if (!TryParseSignedInteger(BottomRoomOffsetText, out bottomRoomOffset))
                invalidFields.Add("Сдвинуть от низа помещения");

            if (!TryParseSignedInteger(TopRoomOffsetText, out topRoomOffset))
                invalidFields.Add("Сдвинуть от верха помещения");

            if (!invalidFields.Any())
                return true;

            TaskDialog.Show("Некорректные числовые значения",
                "Заполните целыми числами следующие поля:\n\n" + string.Join("\n", invalidFields));
            return false;
        }

        /// <summary>
        /// Positive means at least 1: "0" is rejected here, while the non-negative fields accept
        /// it.
        /// </summary>
        private static bool TryParsePositiveInteger(string text, out int value)
        {
            return TryParseNonNegativeInteger(text, false, out value);
        }

        private static bool TryParseNonNegativeInteger(string text, bool allowZero, out int value)
        {
            if (!TryParseSignedInteger(text, out value))
                return false;

            // For example, "-5" fails in both modes, and "0" passes only when allowZero is true.
            return allowZero ? value >= 0 : value > 0;
        }

        /// <summary>
        /// Surrounding spaces are trimmed, so " 12 " gives 12. NumberStyles.Integer allows a
        /// leading sign but no decimal or group separators, so "1.5" and "1 000" fail. Null text
        /// passes null to TryParse, which returns false.
        /// </summary>
        private static bool TryParseSignedInteger(string text, out int value)
        {
            return int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// A missing selection stores a null id and an empty name, or 0 for the detail level and
        /// display style numbers. The sheet is written only when one is selected, so the previously
        /// stored sheet stays in Main_Pref otherwise.
        /// </summary>
        private void ApplySelectedItems()
        {
            _mainPref.TitleId = SelectedTitleBlock?.Elid;
            _mainPref.TitleName = SelectedTitleBlock?.Name ?? string.Empty;
            _mainPref.ViewportId = SelectedViewportType?.Elid;
            _mainPref.ViewportName = SelectedViewportType?.Name ?? string.Empty;
            _mainPref.TextTypeId = SelectedTextType?.Elid;
            _mainPref.TextTypeName = SelectedTextType?.Name ?? string.Empty;
            _mainPref.ViewFamilyTypeId = SelectedViewFamilyType?.Elid;
            _mainPref.ViewFamilyTypeName = SelectedViewFamilyType?.Name ?? string.Empty;
            _mainPref.ViewDetailNum = SelectedDetailLevel?.Num ?? 0;
            _mainPref.ViewDetailName = SelectedDetailLevel?.Name ?? string.Empty;
            _mainPref.DisplayStyleNum = SelectedDisplayStyle?.Num ?? 0;
            _mainPref.DisplayStyleName = SelectedDisplayStyle?.Name ?? string.Empty;

            if (SelectedSheet != null)
            {
                _mainPref.ExistingSheetId = SelectedSheet.Elid;
                _mainPref.ExistinfSheetName = SelectedSheet.Name;
            }
        }

        /// <summary>
        /// Both controls are unlocked first, so a type without a template undoes a lock left by a
        /// previous selection.
        /// </summary>
        private void UpdateSectionTemplateState()
        {
            CanEditScale = true;
            CanEditVisualSettings = true;

            if (SelectedViewFamilyType == null)
                return;

            var viewFamilyType = _document.GetElement(SelectedViewFamilyType.Elid) as ViewFamilyType;
            // A type whose default template is InvalidElementId has no template, and both settings
            // stay editable.
            if (viewFamilyType?.DefaultTemplateId == null || viewFamilyType.DefaultTemplateId == ElementId.InvalidElementId)
                return;

            // Any default template locks the visual settings, whether or not it also controls the
            // scale.
            CanEditVisualSettings = false;
            var template = _document.GetElement(viewFamilyType.DefaultTemplateId) as View;
            var scaleParameter = template?.get_Parameter(BuiltInParameter.VIEW_SCALE);
            if (template == null || scaleParameter == null)
                return;

            // GetNonControlledTemplateParameterIds lists the parameters the template leaves to the
            // view, so a scale parameter missing from it means the template dictates the scale.
            var scaleIsControlledByTemplate = !template.GetNonControlledTemplateParameterIds().Contains(scaleParameter.Id);
            if (scaleIsControlledByTemplate)
            {
                // The template's scale is copied into the field and then locked; for example a
                // template scale of 50 makes ScaleText "50", and 0 would be raised to 1.
                _scale = Math.Max(scaleParameter.AsInteger(), 1);
                ScaleText = _scale.ToString(CultureInfo.CurrentCulture);
                CanEditScale = false;
            }
        }

        /// <summary>
        /// Matches names exactly and case-sensitively. With no match it returns the first item, and
        /// null for an empty list; the two overloads below do the same for their item types.
        /// </summary>
        private static MainClasses.TitleProp SelectByName(IEnumerable<MainClasses.TitleProp> items, string savedName)
        {
            return items.FirstOrDefault(item => item.Name == savedName) ?? items.FirstOrDefault();
        }

        private static MainClasses.DetailProp SelectByName(IEnumerable<MainClasses.DetailProp> items, string savedName)
        {
            return items.FirstOrDefault(item => item.Name == savedName) ?? items.FirstOrDefault();
        }

        private static MainClasses.DisplayStyleProp SelectByName(IEnumerable<MainClasses.DisplayStyleProp> items, string savedName)
        {
            return items.FirstOrDefault(item => item.Name == savedName) ?? items.FirstOrDefault();
        }

        /// <summary>
        /// Passes false so the window reports a cancelled dialog; nothing is written to Main_Pref.
        /// </summary>
        private void Cancel()
        {
            CloseWindow?.Invoke(false);
        }
    }
}
