/*
 * Holds the bindable state of a Revit room-finish dialog. Each room-source flag, and the level
 * choice, gathers a list of rooms, puts it in Rooms and rebuilds MainList and RoomsCount from it.
 * All four room queries keep only rooms that have a location, a nonzero area and a phase whose
 * display text equals the configured phase name. PlintusCalculateSettings turns the distinct
 * finish texts of those rooms into rows, reading a piece length from texts that carry "(l=". Both
 * notifying classes raise PropertyChanged so a bound view refreshes, and two plain holders pair
 * doors with rooms and keep a curve with its end points.
 */
namespace plintus;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

/// <summary>
/// The constructor must set Doc before any flag, because the flag setters query the document
/// straight away.
/// </summary>
public class PlintusMainSettings : INotifyPropertyChanged{

    private int _selectedLevel;
    private bool _allRooms;
    private bool _roomsOnActiveView;
    private bool _selectedRooms;
    private bool _roomsOnLevel;
    private List<Room> _rooms;
    private string _roomCount;
    private bool _createSchedule;

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName lets each setter pass its own property name without spelling it out.
    /// </summary>
    public void OnPropertyChanged([CallerMemberName] string prop = "") { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop)); }
    /// <summary>
    /// Holds one row per distinct finish text of the current Rooms, and is cleared and refilled on
    /// every rebuild.
    /// </summary>
    public BindingList<PlintusCalculateSettings> MainList { get; set; } = new();
    public PlintusMainSettings(ExternalCommandData commandData){
        UIApp = commandData.Application;
        UIDoc = UIApp.ActiveUIDocument;
        Doc = UIDoc.Document;
        // The field already holds 0, so the setter's change guard skips the work and Rooms stays
        // unset until a flag below is assigned.
        SelectedLevel = 0;
        // If the current selection holds a qualifying room, SelectedRooms is set and fills Rooms
        // from the selection. Otherwise AllRooms fills it from the whole document. Setting
        // SelectedRooms to false here changes nothing, since the field is already false.
        if (AnySelected) {
            SelectedRooms = true;
        }
        else {
            SelectedRooms = false;
            AllRooms = true;
        }
        CreateSchedule = true;
    }
    public UIApplication UIApp { get; set; }
    public UIDocument UIDoc { get; set; }
    public Document Doc { get; set; }
    /// <summary>
    /// Re-queried on every access, so SelectedLevel is an index into whatever order the collector
    /// returns.
    /// </summary>
    public List<Level> Levels => new FilteredElementCollector(Doc).OfClass(typeof(Level)).Cast<Level>().ToList();
    public List<ElementId> SelectedElementIds {
        get {
            Selection selection = UIDoc.Selection;
            return selection.GetElementIds().ToList();
        }
    }
    /// <summary>
    /// Selected elements that are not rooms, or that fail the room filter, do not count.
    /// </summary>
    public bool AnySelected => SelectedRoomsList.Any();
    public List<Room> AllRoomsList {
        get {
            List<Room> Rooms = [];
            foreach (Room r in new FilteredElementCollector(Doc)
                .OfCategory(BuiltInCategory.OST_Rooms)) {
                // The empty branch is the skip: null, unplaced and zero-area rooms, and rooms in
                // another phase, are left out.
                if (r == null || r.Location == null || r.Area.Equals(0) || r.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename) {
                }
                else
                    Rooms.Add(r);
            }
            return Rooms;
        }
    }
    public List<Room> RoomsOnActiveViewList {
        get {
            List<Room> Rooms = [];
            View v = Doc.ActiveView;
            // Passing the view id limits the collector to elements visible in the active view.
            foreach (Room r in new FilteredElementCollector(Doc, v.Id).OfCategory(BuiltInCategory.OST_Rooms)) {
                if (r == null || r.Location == null || r.Area.Equals(0) || r.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename) {
                }
                else
                    Rooms.Add(r);
            }
            return Rooms.ToList();
        }
    }

    public List<Room> SelectedRoomsList {
        get {
            List<Room> Rooms = [];
            // Invalid ids and duplicates are dropped before they reach the collector.
            List<ElementId> selectedIds = SelectedElementIds
                .Where(id => id != null && id != ElementId.InvalidElementId)
                .Distinct()
                .ToList();
            // With nothing selected, an empty list is returned without building a collector over
            // no ids.
            if (selectedIds.Count == 0) {
                return Rooms;
            }
            else {
                foreach (Room r in new FilteredElementCollector(Doc, selectedIds).OfCategory(BuiltInCategory.OST_Rooms)) {
                    if (r == null || r.Location == null || r.Area.Equals(0) || r.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename) {
                    }
                    else
                        Rooms.Add(r);
                }
            }

            return Rooms;
        }
    }

    /// <summary>
    /// Changing the level always reloads Rooms from that level, whatever source flag is set.
    /// RoomsCount is then taken from a second query of the same level.
    /// </summary>
    public int SelectedLevel {
        get => _selectedLevel;
        set {
            if (_selectedLevel != value) {
                _selectedLevel = value;
                Rooms = RoomsOnCertainLevelList;
                this.PlintusCalculateSettings();
                RoomsCount = RoomsOnCertainLevelList.Count.ToString();
                OnPropertyChanged();
            }
        }
    }
    public List<Room> RoomsOnCertainLevelList {
        get {
            // SelectedLevel must lie within 0 to Levels.Count - 1, or the list indexer throws.
            ElementId selectedLevelId = Levels[SelectedLevel].Id; // Идентификатор выбранного уровня
            var levelFilter = new ElementLevelFilter(selectedLevelId);
            List<Room> Rooms = [];
            // ElementLevelFilter keeps only elements whose level is the chosen one.
            foreach (Room r in new FilteredElementCollector(Doc).OfCategory(BuiltInCategory.OST_Rooms).WherePasses(levelFilter).OfCategory(BuiltInCategory.OST_Rooms)) {
                if (r == null || r.Location == null || r.Area.Equals(0) || r.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename) {
                }
                else
                    Rooms.Add(r);
            }
            return Rooms;
        }
    }

    public List<Room> Rooms {
        get => _rooms;
        set { if (_rooms != value) { _rooms = value; OnPropertyChanged(); } }
    }
    public string RoomsCount { get => _roomCount;
        set {
            if (_roomCount != value) {
                _roomCount = value;
                OnPropertyChanged();
            }
        }
    }
    /// <summary>
    /// Each source flag reloads its list whenever it changes, including when it turns false, so
    /// Rooms holds the list from whichever flag setter ran last. Rooms is set before the rebuild
    /// reads it, and the count is taken afterwards.
    /// </summary>
    public bool AllRooms {
        get => _allRooms;
        set {
            if (_allRooms != value) {
                _allRooms = value;
                Rooms = AllRoomsList;
                this.PlintusCalculateSettings();
                RoomsCount = Rooms.Count.ToString();
                OnPropertyChanged();
            }

        }
    }
    public bool RoomsOnActiveView {
        get => _roomsOnActiveView;
        set {
            if (_roomsOnActiveView != value) {
                _roomsOnActiveView = value;
                Rooms = RoomsOnActiveViewList;
                this.PlintusCalculateSettings();
                RoomsCount = Rooms.Count.ToString();
                OnPropertyChanged();
            }

        }
    }
    public bool SelectedRooms {
        get => _selectedRooms;
        set {
            if (_selectedRooms != value) {
                _selectedRooms = value;
                Rooms = SelectedRoomsList;
                this.PlintusCalculateSettings();
                RoomsCount = Rooms.Count.ToString();
                OnPropertyChanged();
            }

        }
    }
    public bool RoomsOnLevel {
        get => _roomsOnLevel;
        set {
            if (_roomsOnLevel != value) {
                _roomsOnLevel = value;
                Rooms = RoomsOnCertainLevelList;
                this.PlintusCalculateSettings();
                RoomsCount = Rooms.Count.ToString();
                OnPropertyChanged();
            }

        }
    }
    /// <summary>
    /// Only stored and announced here; no room data depends on it.
    /// </summary>
    public bool CreateSchedule {
        get => _createSchedule;
        set {
            if (_createSchedule != value) {
                _createSchedule = value;
                OnPropertyChanged();
            }
        }
    }

    public void PlintusCalculateSettings() {

        // Clearing first means a source with no rooms leaves MainList empty rather than stale.
        MainList.Clear();
        if (Rooms.Count == 0) {

        }
        else {
            List<string> plintusDataValues = [];
            foreach (Room element in Rooms) {
                // A missing parameter, a null value or a single space counts as no finish and is
                // replaced by the placeholder text.
                if (element.LookupParameter(Zalvovik.Settings.Default.base_finish)?.AsString() == null || element.LookupParameter(Zalvovik.Settings.Default.base_finish).AsString() == " ") {
                    plintusDataValues.Add("Отделка не назначена");
                }
                else plintusDataValues.Add(element.LookupParameter(Zalvovik.Settings.Default.base_finish).AsString());
            }
            // Distinct keeps first-seen order, so rows follow the order in which rooms were met.
            plintusDataValues = plintusDataValues.Distinct().ToList();

            for (int i1 = 0; i1 < plintusDataValues.Count; i1++) {
                // A text with "(l=" is read for a length written as one digit, a separator and two
                // digits.
                if (plintusDataValues[i1].Contains("(l=")) {
                    try {
                        // All matches are joined. "(l=2,50)" gives "2,50", which becomes "2.50"
                        // and parses under the invariant culture to 2.5. Two matches such as
                        // "1,20" and "2,50" join to "1,202,50", which then fails to parse.
                        string wu = string.Join(string.Empty, Regex.Matches(plintusDataValues[i1], @"\d{1}\,\d{2}").OfType<Match>().Select(m => m.Value));
                        if (wu.Length == 0) {
                            // Falls back to the dot form ("2.50"). The dot is turned into a comma
                            // so both notations reach double.Parse the same way, which reads the
                            // comma as the decimal separator whatever the current culture.
                            string wwr = string.Join(string.Empty, Regex.Matches(plintusDataValues[i1], @"\d{1}\.\d{2}").OfType<Match>().Select(m => m.Value));
                            wu = wwr.Replace(".", ",");
                        }
                        // In the initializer CalculateSoed = true first sets Dlina to 2, and the
                        // parsed Dlina assigned after it overrides that value.
                        MainList.Add(new PlintusCalculateSettings { Do = true, Otdelka = plintusDataValues[i1], CalculateSoed = true, Dlina = double.Parse(wu.Replace(",", "."), System.Globalization.CultureInfo.InvariantCulture) });
                        // Skips the plain-row branches below so the text does not get a second
                        // row.
                        continue;
                    }
                    catch {
                        // A failed parse, including an empty match that leaves wu empty, shows the
                        // text in a dialog. The loop then falls through and adds the text as a
                        // plain row with Dlina 0.
                        TaskDialog.Show("dfs", plintusDataValues[i1]);
                    }
                }
                // Rooms without a finish get a row that is switched off.
                if (plintusDataValues[i1].Contains("Отделка не назначена")) {
                    MainList.Add(new PlintusCalculateSettings { Do = false, Otdelka = plintusDataValues[i1], CalculateSoed = false, Dlina = 0 });
                }
                else MainList.Add(new PlintusCalculateSettings { Do = true, Otdelka = plintusDataValues[i1], CalculateSoed = false, Dlina = 0 });
            }    
        }
    }

}

/// <summary>
/// One row of MainList: a finish text, whether it is used, and a length that the CalculateSoed flag
/// drives.
/// </summary>
public class PlintusCalculateSettings : INotifyPropertyChanged {

    private bool _do;
    private string _otdelka;
    private bool _calculateSoed;
    private double _dlina;
    public bool Do {
        get {
            return _do;
        }

        set {
            if (_do != value) {
                _do = value;
                OnPropertyChanged();
            }
        }
    }
    public string Otdelka {
        get {
            return _otdelka;
        }

        set {
            if (_otdelka != value) {
                _otdelka = value;
                OnPropertyChanged();
            }
        }
    }
    public bool CalculateSoed {
        get {
            return _calculateSoed;
        }

        set {
            if (_calculateSoed != value) {
                _calculateSoed = value;
                // Turning the flag on sets Dlina to 2, and turning it off sets 0. Either way it
                // overwrites any length read from the finish text.
                if (value == true) {
                    Dlina = 2;
                }
                else Dlina = 0;
                OnPropertyChanged();
            }
        }
    }

    public double Dlina {
        get {
            return _dlina;
        }

        set {
            if (_dlina != value) {
                _dlina = value;
                OnPropertyChanged();
            }
        }
    }
    public event PropertyChangedEventHandler? PropertyChanged;
    public void OnPropertyChanged([CallerMemberName] string prop = "") { if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(prop)); }
}

/// <summary>
/// Plain holder pairing a door id with a room id and a length value; it has no logic of its own.
/// </summary>
public class DoorRoomRelation{
    public ElementId DoorId { get; set; }
    public ElementId RoomId { get; set; }
    public double DoorLenght { get; set; }
}

/// <summary>
/// Plain holder for a count, a curve and two points; it has no logic of its own.
/// </summary>
public class granitzy{
    public int count { get; set; }
    public Curve curv { get; set; }
    public XYZ x1 { get; set; }
    public XYZ x2 { get; set; }
}
