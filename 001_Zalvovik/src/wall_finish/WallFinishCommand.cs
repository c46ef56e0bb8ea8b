/*
 * Prepares the data for a wall-finish dialog in Revit and keeps the user's choices between runs.
 * Prepare stops with Cancelled when the model has no rooms of positive area. Otherwise it returns
 * a WallFinishPreparationResult holding the levels and an initial WallFinishSelectionData.
 * BuildSelectionData can be called again when the room scope or level changes: it gathers rooms,
 * lists thin basic wall types plus a fallback entry, and turns each distinct element bounding
 * those rooms into a Soot mapping prefilled from saved choices. SaveMappings merges mappings into
 * the list loaded at construction and writes it back as XML to the application settings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Zalvovik;
using Settings = Zalvovik.Settings;
using static wall_finish.Wall_Clases;

namespace wall_finish
{
    public class WallFinishCommandService
    {
        private readonly ExternalCommandData _commandData;
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Loaded once in the constructor and updated in place by SaveMappings, so later mapping
        /// builds on the same instance see new choices; entries are matched by their gr_tip string.
        /// </summary>
        private readonly List<saved_soot> _savedMappings;
        private readonly WallFinishUI _uiSettings = new WallFinishUI();

        /// <summary>
        /// Deserializing the saved settings here means malformed XML in them makes XmlSerializer
        /// throw out of the constructor.
        /// </summary>
        public WallFinishCommandService(ExternalCommandData commandData)
        {
            _commandData = commandData;
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;
            _savedMappings = LoadSavedMappings();
        }

        public WallFinishPreparationResult Prepare()
        {
            IEnumerable<Room> allRooms = GetAllRooms();
            // Only rooms with positive area count, so a model holding only unplaced or zero-area
            // rooms also stops here.
            if (!allRooms.Any())
            {
                TaskDialog.Show("Предупреждение!", "Помещений не обнаружено! \nНечего обрабатывать.");
                return WallFinishPreparationResult.Stop(Result.Cancelled);
            }

            // The dialog opens on the selected rooms when the selection holds any, otherwise on
            // all rooms, as the view model's scope starts.
            bool hasSelectedRooms = GetSelectedRooms().Any();
            WallFinishSelectionData selectionData = BuildSelectionData(
                hasSelectedRooms ? WallRoomSelectionScope.SelectedRooms : WallRoomSelectionScope.AllRooms,
                null);

            return WallFinishPreparationResult.Success(_doc, _commandData, _uiSettings, GetLevels(), hasSelectedRooms, selectionData);
        }

        /// <summary>
        /// A RoomsOnLevel scope with a null level gives no rooms and so no mappings, though the
        /// wall type list is still built.
        /// </summary>
        public WallFinishSelectionData BuildSelectionData(WallRoomSelectionScope scope, Level level)
        {
            IList<Room> rooms = GetRooms(scope, level).ToList();
            List<wltType> wallTypes = BuildWallTypeList();
            List<Soot> mappings = BuildFinishMappings(rooms, wallTypes);
            return new WallFinishSelectionData(rooms, wallTypes, mappings);
        }

        public void SaveMappings(IEnumerable<Soot> mappings)
        {
            // Works on the shared field, not a copy. A mapping whose gr_tip is already saved
            // overwrites that entry's wall type id and border flag; a new one is appended. Saved
            // entries absent from the given mappings stay in the list and are written again.
            List<saved_soot> savedMappings = _savedMappings;
            foreach (Soot mapping in mappings)
            {
                saved_soot savedMapping = savedMappings.FirstOrDefault(t => t.gr_tip == mapping.gr_tip);
                if (savedMapping == null)
                {
                    savedMappings.Add(new saved_soot
                    {
                        gr_tip = mapping.gr_tip,
                        walltypeId = Core.Utils.GetValueOfID(mapping.wallt.Id),
                        gr_border = mapping.gr_border
                    });
                }
                else
                {
                    savedMapping.walltypeId = Core.Utils.GetValueOfID(mapping.wallt.Id);
                    savedMapping.gr_border = mapping.gr_border;
                }
            }

            XmlSerializer serializer = new XmlSerializer(typeof(List<saved_soot>));
            using (System.IO.StringWriter textWriter = new System.IO.StringWriter())
            {
                serializer.Serialize(textWriter, savedMappings);
                Settings.Default.wall_finish_saved = textWriter.ToString();
                Settings.Default.Save();
            }
        }

        private IEnumerable<Room> GetRooms(WallRoomSelectionScope scope, Level level)
        {
            switch (scope)
            {
                // The active view and selection cases keep zero-area rooms, unlike the level and
                // all-rooms cases; BuildFinishMappings drops them later.
                case WallRoomSelectionScope.ActiveView:
                    return new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .Cast<Room>();
                case WallRoomSelectionScope.SelectedRooms:
                    return GetSelectedRooms();
                case WallRoomSelectionScope.RoomsOnLevel:
                    if (level == null)
                    {
                        return Enumerable.Empty<Room>();
                    }

                    ElementLevelFilter levelFilter = new ElementLevelFilter(level.Id);
                    return new FilteredElementCollector(_doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WherePasses(levelFilter)
                        .Cast<Room>()
                        .Where(o => o.Area > 0);
                default:
                    return GetAllRooms();
            }
        }

        private IEnumerable<Room> GetAllRooms()
        {
            return new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .Cast<Room>()
                .Where(o => o.Area > 0);
        }

        private IEnumerable<Room> GetSelectedRooms()
        {
            ICollection<ElementId> ids = _uidoc.Selection.GetElementIds();
            if (!ids.Any())
            {
                return Enumerable.Empty<Room>();
            }

            // Restricting the collector to the selected ids and then to the Rooms category ignores
            // any non-room elements in the selection.
            return new FilteredElementCollector(_doc, ids)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .Cast<Room>();
        }

        private IList<Level> GetLevels()
        {
            return new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .ToList();
        }

        private List<wltType> BuildWallTypeList()
        {
            List<wltType> list = new List<wltType>();
            List<string> listnames = new List<string>();

            // wt starts as the first wall type of any kind and is replaced by each non-basic type
            // met, so it ends as the last non-basic type, or the first type when there is none. It
            // backs the placeholder entry added at the end.
            WallType wt = new FilteredElementCollector(_doc).OfClass(typeof(WallType)).FirstOrDefault() as WallType;
            foreach (WallType wall_type in new FilteredElementCollector(_doc).OfClass(typeof(WallType)))
            {
                // Basic types are listed only when their width is at most the wallWidth setting
                // times 0.003281, and only the first type of each name is kept.
                if (wall_type.Kind != WallKind.Basic)
                {
                    wt = wall_type;
                }
                else if (wall_type.Width <= (double)_uiSettings.wallWidth * 0.003281 &&
                         !listnames.Contains(wall_type.Name))
                {
                    list.Add(new wltType { Name = wall_type.Name, WallType = wall_type });
                    listnames.Add(wall_type.Name);
                }
            }

            // The placeholder entry is always last in the list; CreateMappingFromSavedValue takes
            // its default from that position.
            list.Add(new wltType { Name = "НЕТ", WallType = wt });
            return list;
        }

        /// <summary>
        /// Mappings are unique across all the given rooms by category and element name, so one wall
        /// type bounding ten rooms produces a single mapping.
        /// </summary>
        private List<Soot> BuildFinishMappings(IEnumerable<Room> rooms, List<wltType> wallTypes)
        {
            List<Soot> all = new List<Soot>();
            List<string> unique = new List<string>();

            foreach (Room r in rooms.Where(o => o != null))
            {
                if (r.Location == null)
                {
                    continue;
                }

                if (r.Area.Equals(0.0))
                {
                    continue;
                }

                // Rooms whose phase display text differs from the phasename setting are skipped.
                if (r.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Settings.Default.phasename)
                {
                    continue;
                }

                SpatialElement spat = r;
                SpatialElementBoundaryOptions opt = new SpatialElementBoundaryOptions();
                IList<IList<BoundarySegment>> bounds = spat.GetBoundarySegments(opt);

                foreach (IList<BoundarySegment> barr in bounds)
                {
                    foreach (BoundarySegment bnd in barr)
                    {
                        // Skips ids whose text is two characters or shorter, which includes the
                        // invalid id -1 of a segment without a bounding element.
                        if (bnd.ElementId.ToString().Length <= 2)
                        {
                            continue;
                        }

                        Element el = _doc.GetElement(bnd.ElementId);
                        // Room separation lines are excluded, so only other bounding elements get
                        // mappings.
                        if (el.Category.Id == _doc.Settings.Categories.get_Item(BuiltInCategory.OST_RoomSeparationLines).Id)
                        {
                            continue;
                        }

                        // The key looks like "Walls:   Interior 200", with three spaces after the
                        // colon. It is also the saved gr_tip, so changing this format stops saved
                        // choices from matching.
                        string combination = el.Category.Name + ":   " + el.Name;
                        if (unique.Contains(combination))
                        {
                            continue;
                        }

                        all.Add(CreateMappingFromSavedValue(combination, wallTypes));
                        unique.Add(combination);
                    }
                }
            }

            return all;
        }

        /// <summary>
        /// Defaults to the last wall type entry, the placeholder, with border trimming off. A saved
        /// entry for the same combination restores its border flag. It restores its wall type only
        /// when a listed type still has the saved id; a type that was deleted or is now too wide
        /// falls back to the placeholder.
        /// </summary>
        private Soot CreateMappingFromSavedValue(string combination, List<wltType> wallTypes)
        {
            WallType selectedWallType = wallTypes.Last().WallType;
            bool selectedBorderTrimming = false;

            saved_soot savedMapping = _savedMappings.FirstOrDefault(t => t.gr_tip == combination);
            if (savedMapping != null)
            {
                wltType savedWallType = wallTypes.FirstOrDefault(t => Core.Utils.GetValueOfID(t.WallType.Id) == savedMapping.walltypeId);
                if (savedWallType != null)
                {
                    selectedWallType = savedWallType.WallType;
                }

                selectedBorderTrimming = savedMapping.gr_border;
            }

            return new Soot
            {
                gr_tip = combination,
                wallt = selectedWallType,
                gr_border = selectedBorderTrimming
            };
        }

        private static List<saved_soot> LoadSavedMappings()
        {
            // An empty or missing setting gives an empty list, so first runs start with no saved
            // choices.
            if (string.IsNullOrEmpty(Settings.Default.wall_finish_saved))
            {
                return new List<saved_soot>();
            }

            XmlSerializer serializer = new XmlSerializer(typeof(List<saved_soot>));
            using (System.IO.TextReader textReader = new System.IO.StringReader(Settings.Default.wall_finish_saved))
            {
                return (List<saved_soot>)serializer.Deserialize(textReader);
            }
        }
    }

    /// <summary>
    /// Callers should check Result first: Stop leaves every other property null or false.
    /// </summary>
    public sealed class WallFinishPreparationResult
    {
        private WallFinishPreparationResult(
            Result result,
            Document document,
            ExternalCommandData commandData,
            WallFinishUI settings,
            IList<Level> levels,
            bool hasSelectedRooms,
            WallFinishSelectionData selectionData)
        {
            Result = result;
            Document = document;
            CommandData = commandData;
            Settings = settings;
            Levels = levels;
            HasSelectedRooms = hasSelectedRooms;
            SelectionData = selectionData;
        }

        public Result Result { get; }
        public Document Document { get; }
        public ExternalCommandData CommandData { get; }
        public WallFinishUI Settings { get; }
        public IList<Level> Levels { get; }
        public bool HasSelectedRooms { get; }
        public WallFinishSelectionData SelectionData { get; }

        public static WallFinishPreparationResult Success(
            Document document,
            ExternalCommandData commandData,
            WallFinishUI settings,
            IList<Level> levels,
            bool hasSelectedRooms,
            WallFinishSelectionData selectionData)
        {
            return new WallFinishPreparationResult(Result.Succeeded, document, commandData, settings, levels, hasSelectedRooms, selectionData);
        }

        public static WallFinishPreparationResult Stop(Result result)
        {
            return new WallFinishPreparationResult(result, null, null, null, null, false, null);
        }
    }

    public sealed class WallFinishSelectionData
    {
        public WallFinishSelectionData(
            IEnumerable<Room> rooms,
            IList<wltType> wallTypes,
            IList<Soot> mappings)
        {
            // Rooms is copied into a new list, so a lazy query passed in is evaluated once here;
            // wall types and mappings are kept as the given lists.
            Rooms = rooms.ToList();
            WallTypes = wallTypes;
            Mappings = mappings;
        }

        public IList<Room> Rooms { get; }
        public IList<wltType> WallTypes { get; }
        public IList<Soot> Mappings { get; }
    }
}
