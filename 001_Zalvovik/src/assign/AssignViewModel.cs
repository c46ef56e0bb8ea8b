using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Core.Mvvm;
using ExcelDataReader;
using FuzzyStrings;
using podschet_otdelki;
using Settings = Zalvovik.Settings;

namespace assign
{
    /// <summary>
    /// Dialog state for assigning finishes: the pattern table, the room parameter matched against
    /// the patterns, the match type and the finish switches. All of it is kept in the settings.
    /// </summary>
    public class AssignViewModel : ObservableObject
    {
        private readonly ExternalCommandData _commandData;

        public AssignViewModel(ExternalCommandData commandData)
        {
            _commandData = commandData;
            Rows = new ObservableCollection<AssignClasses.Otdelka_pat>(AssignClasses.mainTableClass.mainList);
            // The text parameters of the first room can be matched against the patterns.
            RoomParameters = AssignClasses.mainTableClass.Rooms.FirstOrDefault()?.Parameters.Cast<Parameter>()
                .Where(parameter => parameter.StorageType == StorageType.String)
                .Select(parameter => parameter.Definition.Name)
                .Distinct()
                .OrderBy(name => name)
                .ToList() ?? new List<string>();
            LoadExcelCommand = new RelayCommand(PickExcel);
            ApplyCommand = new RelayCommand(Run, () => Rows.Any());
            CancelCommand = new RelayCommand(() => CloseWindow?.Invoke(false));
        }

        public Action<bool> CloseWindow { get; set; }

        public ObservableCollection<AssignClasses.Otdelka_pat> Rows { get; }

        public IList<string> RoomParameters { get; }

        public string SelectedParameter
        {
            get => AssignClasses.mainTableClass.SelectedParameter;
            set { AssignClasses.mainTableClass.SelectedParameter = value; OnPropertyChanged(); }
        }

        public bool SetFloors
        {
            get => AssignUIClasses.setFloors;
            set { AssignUIClasses.setFloors = value; OnPropertyChanged(); }
        }

        public bool SetWalls
        {
            get => AssignUIClasses.setWalls;
            set { AssignUIClasses.setWalls = value; OnPropertyChanged(); }
        }

        public bool SetCeilings
        {
            get => AssignUIClasses.setCeilings;
            set { AssignUIClasses.setCeilings = value; OnPropertyChanged(); }
        }

        public bool SetPlintus
        {
            get => AssignUIClasses.setPlintus;
            set { AssignUIClasses.setPlintus = value; OnPropertyChanged(); }
        }

        public bool CreateSchedule
        {
            get => AssignUIClasses.CreateSchedule;
            set { AssignUIClasses.CreateSchedule = value; OnPropertyChanged(); }
        }

        public bool UseCertain
        {
            get => AssignUIClasses.assignType == AssignType.Certain;
            set { if (value) SetAssignType(AssignType.Certain); }
        }

        public bool UseFuzzy
        {
            get => AssignUIClasses.assignType == AssignType.Fuzzy;
            set { if (value) SetAssignType(AssignType.Fuzzy); }
        }

        public ICommand LoadExcelCommand { get; }

        public ICommand ApplyCommand { get; }

        public ICommand CancelCommand { get; }

        /// <summary>
        /// Replaces the table with the rooms of an old finish statement, laid out as the finish
        /// area count exports it: a header row, then per room its name (column B) with its floor
        /// (E), wall (I), plinth (O) and ceiling (Q) finishes. Rows without a name continue the
        /// room above and are skipped; a name met again keeps its first row.
        /// </summary>
        public void LoadTable(string path)
        {
            var rows = new List<AssignClasses.Otdelka_pat>();
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
            {
                reader.Read();
                while (reader.Read())
                {
                    var name = Cell(reader, 1);
                    if (string.IsNullOrWhiteSpace(name) || rows.Any(row => row.RoomPattern == name))
                        continue;
                    rows.Add(new AssignClasses.Otdelka_pat
                    {
                        RoomPattern = name,
                        FloorFinish = Cell(reader, 4),
                        WallFinish = Cell(reader, 8),
                        PlintusFinish = Cell(reader, 14),
                        CeilingFinish = Cell(reader, 16)
                    });
                }
            }

            Rows.Clear();
            foreach (var row in rows)
                Rows.Add(row);
            Save();
        }

        /// <summary>
        /// Writes the finishes of each room's row into the room parameters the settings name, each
        /// where its switch is on, in one transaction; then the finish schedule when asked. Returns
        /// the names of the rooms no row matched.
        /// </summary>
        public List<string> Apply()
        {
            Save();
            var unmatched = new List<string>();
            using (var transaction = new Transaction(AssignClasses.mainTableClass.Document, "Назначение отделки"))
            {
                transaction.Start();
                foreach (Room room in AssignClasses.mainTableClass.Rooms)
                {
                    var row = FindRow(room.LookupParameter(SelectedParameter)?.AsString());
                    if (row == null)
                    {
                        unmatched.Add(room.Name);
                        continue;
                    }

                    if (SetFloors) SetText(room, Settings.Default.fl_finish, row.FloorFinish);
                    if (SetWalls) SetText(room, Settings.Default.wall_finish, row.WallFinish);
                    if (SetCeilings) SetText(room, Settings.Default.ceiling_finish, row.CeilingFinish);
                    if (SetPlintus) SetText(room, Settings.Default.base_finish, row.PlintusFinish);
                }

                transaction.Commit();
            }

            if (CreateSchedule)
                new CreateWallFinishSchedule().CreateFinishSchedule(_commandData);
            return unmatched;
        }

        /// <summary>
        /// Certain takes the row whose pattern equals the value. Fuzzy takes the row whose pattern
        /// is most similar to it; ties keep the earlier row, and no similarity at all gives none.
        /// </summary>
        private AssignClasses.Otdelka_pat FindRow(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            if (AssignUIClasses.assignType == AssignType.Certain)
                return Rows.FirstOrDefault(row => row.RoomPattern == value);

            AssignClasses.Otdelka_pat best = null;
            double bestScore = 0;
            foreach (var row in Rows)
            {
                var score = value.DiceCoefficient(row.RoomPattern ?? string.Empty);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = row;
                }
            }

            return best;
        }

        private static void SetText(Room room, string parameterName, string value)
        {
            var parameter = room.LookupParameter(parameterName);
            if (parameter != null && !parameter.IsReadOnly)
                parameter.Set(value ?? string.Empty);
        }

        private static string Cell(IExcelDataReader reader, int column)
            => column < reader.FieldCount ? Convert.ToString(reader.GetValue(column), CultureInfo.InvariantCulture)?.Trim() : null;

        private void SetAssignType(AssignType assignType)
        {
            AssignUIClasses.assignType = assignType;
            OnPropertyChanged(nameof(UseCertain));
            OnPropertyChanged(nameof(UseFuzzy));
        }

        /// <summary>The table is kept in the settings, as the command finds it on the next run.</summary>
        private void Save() => AssignClasses.mainTableClass.mainList = Rows.ToList();

        private void PickExcel()
        {
            using (var dialog = new System.Windows.Forms.OpenFileDialog { Filter = "Excel (*.xlsx)|*.xlsx" })
            {
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;
                try
                {
                    LoadTable(dialog.FileName);
                }
                catch (Exception ex)
                {
                    TaskDialog.Show("Назначение отделки", "Не удалось прочитать ведомость отделки: " + ex.Message);
                }
            }
        }

        private void Run()
        {
            var unmatched = Apply();
            TaskDialog.Show("Назначение отделки", unmatched.Any()
                ? "Отделка назначена. Не найдена строка таблицы для помещений:\n" + string.Join(", ", unmatched)
                : "Отделка назначена.");
            CloseWindow?.Invoke(true);
        }
    }
}
