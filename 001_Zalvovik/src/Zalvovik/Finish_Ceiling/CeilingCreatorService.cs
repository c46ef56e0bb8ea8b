/*
 * Creates Revit ceilings that follow room outlines, choosing each ceiling's type from the room's
 * finish parameter. CeilingCreatorViewModel drives the dialog: each change of room selection mode
 * or level asks CeilingCreatorService for the usable rooms and for a list of finish-to-type
 * mappings, keeping choices the user already made. On start it passes the rooms, mappings and
 * height mode to CreateCeilings, which builds one ceiling per room inside a single transaction
 * while updating a progress window. The finish parameter name, the phase name and the last height
 * settings are shared through Settings.Default, and each processed room receives an
 * extensible-storage entity describing its outline and ceiling.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Core;
using Core.Mvvm;
using Core.Progress;
using FuzzyStrings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows.Input;

namespace Zalvovik.Finish_Ceiling
{
    public class CeilingCreatorService
    {
        /// <summary>
        /// Identifies the extensible-storage schema that GetOrCreateSchema looks up or registers;
        /// changing it makes the code create a new schema instead of reusing the one already in a
        /// project.
        /// </summary>
        public const string SchemaGuid = "206f2a17-0ba6-4b32-8664-d4d086b10729";

        /// <summary>
        /// Shared parameter looked up by name on each new ceiling; if a ceiling type lacks it,
        /// SetCeilingRoomListParameter silently does nothing.
        /// </summary>
        private const string RoomListParameterName = "Th_В каких помещениях";

        private readonly UIApplication _uiapp;
        private readonly UIDocument _uidoc;
        private readonly Document _doc;

        /// <summary>
        /// Captures the active document once, so every later call works on the document that was
        /// active when the command started.
        /// </summary>
        public CeilingCreatorService(ExternalCommandData commandData)
        {
            _uiapp = commandData.Application;
            _uidoc = _uiapp.ActiveUIDocument;
            _doc = _uidoc.Document;
        }

        /// <summary>
        /// Gathers what the dialog needs before it opens: levels sorted from lowest to highest
        /// elevation, and every ceiling type wrapped with a display name. The starting room mode is
        /// SelectedRooms only when the current selection holds at least one usable room. A stored
        /// ceilingVariant of 1 restores the highest-point mode; any other value, including the 2
        /// written by CreateCeilings, restores the fixed height.
        /// </summary>
        public CeilingCreatorPreparation Prepare()
        {
            var selectedRooms = GetSelectedRooms();
            return new CeilingCreatorPreparation
            {
                Levels = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(level => level.Elevation)
                    .ToList(),
                CeilingTypes = new FilteredElementCollector(_doc)
                    .OfClass(typeof(CeilingType))
                    .Cast<CeilingType>()
                    .Select(CreateCeilingTypeOption)
                    .ToList(),
                HasSelectedRooms = selectedRooms.Count > 0,
                InitialSelectionMode = selectedRooms.Count > 0
                    ? CeilingRoomSelectionMode.SelectedRooms
                    : CeilingRoomSelectionMode.AllRooms,
                InitialHeightMode = Settings.Default.ceilingVariant == 1 ? CeilingHeightMode.RoomHighestPoint : CeilingHeightMode.FixedHeight,
                InitialHeightMillimeters = Settings.Default.ceilingHeight
            };
        }

        /// <summary>
        /// Returns the rooms for the chosen mode, always passed through IsUsableRoom, so unplaced
        /// rooms, zero-area rooms and rooms in another phase never reach the mapping or creation
        /// steps.
        /// </summary>
        public List<Room> GetRooms(CeilingRoomSelectionMode selectionMode, Level selectedLevel)
        {
            IEnumerable<Room> rooms;
            switch (selectionMode)
            {
                case CeilingRoomSelectionMode.ActiveView:
                    // Collector scoped to the active view's id, so it returns only rooms visible
                    // in that view.
                    rooms = new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .Cast<Room>();
                    break;
                case CeilingRoomSelectionMode.SelectedRooms:
                    rooms = GetSelectedRooms();
                    break;
                case CeilingRoomSelectionMode.RoomsOnLevel:
                    // Level mode without a level yields an empty list rather than every room in
                    // the model.
                    if (selectedLevel == null)
                        return new List<Room>();

                    var levelFilter = new ElementLevelFilter(selectedLevel.Id);
                    rooms = new FilteredElementCollector(_doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .WherePasses(levelFilter)
                        .Cast<Room>();
                    break;
                // AllRooms and any unrecognized mode both collect every room in the document.
                default:
                    rooms = new FilteredElementCollector(_doc)
                        .OfCategory(BuiltInCategory.OST_Rooms)
                        .Cast<Room>();
                    break;
            }

            return rooms.Where(IsUsableRoom).ToList();
        }

        /// <summary>
        /// Reads each room's finish name, drops duplicates and sorts them, then proposes a ceiling
        /// type for each finish by fuzzy matching. For example, rooms with finishes A, B, A produce
        /// two mappings, A and B. Each mapping starts with CreateBoundary set to true. Rooms that
        /// have no finish are listed by name for the dialog's warning and still contribute a single
        /// "Not defined" mapping.
        /// </summary>
        public CeilingMappingResult BuildMappings(IEnumerable<Room> rooms, IList<CeilingTypeOption> ceilingTypes)
        {
            var finishNames = new List<string>();
            var roomsWithoutFinish = new List<string>();

            foreach (var room in rooms)
            {
                var finishName = GetRoomFinishName(room);
                // The literal must match the sentinel returned by GetRoomFinishName and the
                // fallback key used in CreateCeilingForRoom.
                if (finishName == "Not defined")
                    roomsWithoutFinish.Add(room.Name);

                finishNames.Add(finishName);
            }

            var mappings = finishNames
                .Distinct()
                .OrderBy(name => name)
                .Select(name => new CeilingFinishMapping
                {
                    FinishName = name,
                    SelectedCeilingType = FindBestCeilingType(name, ceilingTypes),
                    CreateBoundary = true
                })
                .ToList();

            return new CeilingMappingResult
            {
                Mappings = mappings,
                RoomsWithoutFinish = roomsWithoutFinish
            };
        }

        /// <summary>
        /// Saves the chosen height settings before any work, so they persist even if creation
        /// fails. Mappings without a selected type are dropped, and the rest are keyed by finish
        /// name, which must be unique or ToDictionary throws; BuildMappings guarantees this through
        /// Distinct. All rooms share one transaction. A failure in one room is recorded as "name:
        /// message" and the loop continues, so the result lists every failing room.
        /// </summary>
        public CeilingCreationResult CreateCeilings(CeilingCreationOptions options, OperationProgressViewModel progress)
        {
            Settings.Default.ceilingHeight = options.FixedHeightMillimeters;
            Settings.Default.ceilingVariant = options.HeightMode == CeilingHeightMode.RoomHighestPoint ? 1 : 2;
            Settings.Default.Save();

            var schema = GetOrCreateSchema();
            var stopwatch = Stopwatch.StartNew();
            var errors = new List<string>();
            // The rooms are filtered again here because the list was collected before the dialog
            // was used.
            var rooms = options.Rooms.Where(IsUsableRoom).ToList();
            var mappings = options.Mappings
                .Where(mapping => mapping.SelectedCeilingType != null)
                .ToDictionary(mapping => mapping.FinishName, mapping => mapping);

            // Progress starts at 0 of the room count; UpdateProgress raises a zero maximum to 1 so
            // an empty run still shows a valid bar.
            UpdateProgress(progress, 0, rooms.Count, "Подготовка", "Проверка выбранных помещений");

            using (Transaction transaction = new Transaction(_doc, "Создание потолков"))
            {
                transaction.Start();

                for (int i = 0; i < rooms.Count; i++)
                {
                    var room = rooms[i];
                    UpdateProgress(progress, i + 1, rooms.Count, "Создание потолков", "Помещение: " + room.Name);

                    try
                    {
                        CreateCeilingForRoom(room, options, mappings, schema);
                    }
                    catch (Exception exception)
                    {
                        errors.Add(room.Name + ": " + exception.Message);
                    }
                }

                transaction.Commit();
            }

            stopwatch.Stop();
            UpdateProgress(progress, rooms.Count, rooms.Count, "Завершение", "Потолки созданы");

            return new CeilingCreationResult
            {
                Elapsed = stopwatch.Elapsed,
                Errors = errors
            };
        }

        /// <summary>
        /// Builds one ceiling from the first boundary loop of the room and turns the remaining
        /// loops into openings. The mapping is chosen in order: exact finish name, then the "Not
        /// defined" mapping, then whichever mapping the dictionary yields first; with none, or no
        /// type, it throws. It then sets the height and the room-bounding flag, regenerates, cuts
        /// openings and fills the room-list parameter. A text summary is stored on the room itself,
        /// not on the ceiling.
        /// </summary>
        private void CreateCeilingForRoom(
            Room room,
            CeilingCreationOptions options,
            Dictionary<string, CeilingFinishMapping> mappings,
            Schema schema)
        {
            SpatialElement spatialObject = room;
            var finishName = GetRoomFinishName(spatialObject);
            CeilingFinishMapping mapping;
            if (!mappings.TryGetValue(finishName, out mapping))
            {
                mapping = mappings.TryGetValue("Not defined", out var defaultMapping)
                    ? defaultMapping
                    : mappings.Values.FirstOrDefault();
            }

            if (mapping == null || mapping.SelectedCeilingType == null)
            {
                throw new InvalidOperationException("Не выбран тип потолка для отделки " + finishName + ".");
            }

            // Default boundary options; the first list is treated as the outline and any further
            // lists as inner loops.
            var boundarySegments = spatialObject.GetBoundarySegments(new SpatialElementBoundaryOptions());
            if (boundarySegments == null || boundarySegments.Count == 0)
            {
                throw new InvalidOperationException("Не удалось получить границы помещения.");
            }

            var entityData = string.Empty;
            var roomCurves = new List<Curve>();
            foreach (var boundarySegment in boundarySegments.First())
            {
                var curve = boundarySegment.GetCurve();
                roomCurves.Add(curve);
                // Each outline segment contributes its start point's X and Y, written back to back
                // and followed by "|", to the stored summary.
                entityData += curve.GetEndPoint(0).X.ToString() + curve.GetEndPoint(0).Y + "|";
            }

            var roomLoop = CreateRoomLoop(roomCurves);
            var curveLoop = new List<CurveLoop> { roomLoop };
            Ceiling ceiling = null;
            // Placed on the room's own level; the height offset is applied afterward by
            // SetCeilingHeight.
            ceiling = Ceiling.Create(_doc, curveLoop, mapping.SelectedCeilingType.CeilingType.Id, spatialObject.Level.Id);

            SetCeilingHeight(ceiling, room, mapping.SelectedCeilingType.CeilingType, options);
            if (!mapping.CreateBoundary)
            {
                // Zero clears the ceiling's room-bounding flag when the user unchecked boundary
                // creation for this finish.
                ceiling.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).Set(0);
            }

            // Regeneration comes before cutting openings and before reading the computed area and
            // bounding box, so those values reflect the new ceiling.
            _doc.Regenerate();
            CreateInnerOpenings(ceiling, boundarySegments);

            entityData += ceiling.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();
            // Adds the model bounding box's Min plus Max, that is, twice its center, to the
            // summary.
            entityData += (ceiling.get_BoundingBox(null).Min + ceiling.get_BoundingBox(null).Max).ToString();
            SetCeilingRoomListParameter(ceiling, room);

            // The field name must match the one added in GetOrCreateSchema, or GetField returns no
            // usable field.
            var field = schema.GetField("CeilingInfo");
            var entity = new Entity(schema);
            entity.Set(field, entityData);
            spatialObject.SetEntity(entity);
        }

        /// <summary>
        /// Copies the room's name, trimmed, into the ceiling's room-list parameter. It stops
        /// quietly when the parameter is absent or read-only, or when the name is blank.
        /// </summary>
        private static void SetCeilingRoomListParameter(Ceiling ceiling, Room room)
        {
            var parameter = ceiling?.LookupParameter(RoomListParameterName);
            if (parameter == null || parameter.IsReadOnly)
                return;

            var roomNames = room?.get_Parameter(BuiltInParameter.ROOM_NAME)?.AsString();
            if (!string.IsNullOrWhiteSpace(roomNames))
                parameter.Set(roomNames.Trim());
        }

        /// <summary>
        /// CurveLoop.Create needs curves joined end to end in sequence and throws otherwise, so the
        /// boundary curves go through two ordering passes first.
        /// </summary>
        private static CurveLoop CreateRoomLoop(IList<Curve> roomCurves)
        {
            var sortedCurves = SortCurvesUtils.SortCurves(roomCurves);
            SortCurvesUtils.SortCurvesContiguous(sortedCurves);
            return CurveLoop.Create(sortedCurves);
        }

        /// <summary>
        /// Sets the ceiling's offset above its level in Revit's internal feet. In highest-point
        /// mode the offset is the room's upper offset minus the type's thickness, so the ceiling's
        /// top meets the room limit. In fixed mode the millimetres are divided by 304.8 mm per
        /// foot; for example, 2700 mm gives about 8.858 ft.
        /// </summary>
        private static void SetCeilingHeight(
            Ceiling ceiling,
            Room room,
            CeilingType ceilingType,
            CeilingCreationOptions options)
        {
            if (options.HeightMode == CeilingHeightMode.RoomHighestPoint)
            {
                var roomHeight = room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).AsDouble();
                var ceilingThickness = 0d;
                // A type without a readable thickness parameter, for which get_Parameter returns
                // null, falls back to zero thickness, placing the ceiling at the full room height.
                try
                {
                    ceilingThickness = ceilingType.get_Parameter(BuiltInParameter.CEILING_THICKNESS).AsDouble();
                }
                catch
                {
                    ceilingThickness = 0d;
                }

                ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)
                    .Set(roomHeight - ceilingThickness);
            }
            else
            {
                ceiling.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM)
                    .Set(options.FixedHeightMillimeters / 304.8);
            }
        }

        /// <summary>
        /// Every boundary loop after the first becomes a separate opening cut through the ceiling.
        /// A room with only an outline gets none.
        /// </summary>
        private static void CreateInnerOpenings(Ceiling ceiling, IList<IList<BoundarySegment>> boundarySegments)
        {
            if (boundarySegments.Count <= 1)
                return;

            for (int i = 1; i < boundarySegments.Count; i++)
            {
                CurveArray curveArray = new CurveArray();
                foreach (var boundarySegment in boundarySegments[i])
                {
                    curveArray.Append(boundarySegment.GetCurve());
                }

                ceiling.Document.Create.NewOpening(ceiling, curveArray, true);
            }
        }

        /// <summary>
        /// Reuses the schema registered in memory under SchemaGuid, or else registers it with one
        /// public-readable string field named CeilingInfo. It is internal and static, so other code
        /// can read the stored entities without a service instance.
        /// </summary>
        internal static Schema GetOrCreateSchema()
        {
            var schema = Schema.Lookup(new Guid(SchemaGuid));
            if (schema != null)
                return schema;

            var builder = new SchemaBuilder(new Guid(SchemaGuid));
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("CeilingInfo", typeof(string));
            builder.SetSchemaName("CeilingStorage");
            return builder.Finish();
        }

        /// <summary>
        /// Returns the usable rooms among the current selection. Selected elements of other
        /// categories are ignored, and an empty selection returns an empty list without building a
        /// collector.
        /// </summary>
        private List<Room> GetSelectedRooms()
        {
            Selection selection = _uidoc.Selection;
            var selectedIds = selection.GetElementIds();
            if (!selectedIds.Any())
                return new List<Room>();

            return new FilteredElementCollector(_doc, selectedIds)
                .OfCategory(BuiltInCategory.OST_Rooms)
                .Cast<Room>()
                .Where(IsUsableRoom)
                .ToList();
        }

        /// <summary>
        /// A room counts only if it is placed, has non-zero area and its phase's display text
        /// equals the phase name in the settings. Rooms whose phase name differs in any way are
        /// silently excluded from every mode.
        /// </summary>
        private static bool IsUsableRoom(Room room)
        {
            return room != null
                && room.Location != null
                && !room.Area.Equals(0)
                && room.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() == Settings.Default.phasename;
        }

        /// <summary>
        /// Shows the type name followed by the material of the last compound-structure layer, for
        /// example "Type, Material". Any failure along that chain, such as a type with no compound
        /// structure, leaves the plain type name. The display name is what FindBestCeilingType
        /// compares against, so the material name also affects matching.
        /// </summary>
        private CeilingTypeOption CreateCeilingTypeOption(CeilingType ceilingType)
        {
            var displayName = ceilingType.Name;
            try
            {
                var material = _doc.GetElement(ceilingType.GetCompoundStructure().GetLayers().Last().MaterialId) as Material;
                if (material != null)
                {
                    displayName = displayName + ", " + material.Name;
                }
            }
            catch
            {
            }

            return new CeilingTypeOption(ceilingType, displayName);
        }

        /// <summary>
        /// Picks the type whose display name has the highest Dice coefficient against the finish
        /// name. Because the comparison is strict, ties keep the earlier type: scores 0.2, 0.5, 0.5
        /// select the second type. When every score is 0, the first type is returned, so a
        /// non-empty list never yields null.
        /// </summary>
        private static CeilingTypeOption FindBestCeilingType(string finishName, IList<CeilingTypeOption> ceilingTypes)
        {
            if (ceilingTypes == null || ceilingTypes.Count == 0)
                return null;

            double maxScore = 0;
            var bestType = ceilingTypes[0];
            foreach (var ceilingType in ceilingTypes)
            {
                var score = finishName.DiceCoefficient(ceilingType.DisplayName);
                if (maxScore < score)
                {
                    maxScore = score;
                    bestType = ceilingType;
                }
            }

            return bestType;
        }

        /// <summary>
        /// The finish parameter's name comes from the settings. A missing parameter, an unset one,
        /// or a blank display value all give the "Not defined" sentinel. Otherwise the raw string
        /// value is returned, and that value becomes the mapping key.
        /// </summary>
        private static string GetRoomFinishName(SpatialElement room)
        {
            var finishParameter = room.LookupParameter(Settings.Default.ceiling_finish);
            if (finishParameter == null || !finishParameter.HasValue || string.IsNullOrWhiteSpace(finishParameter.AsValueString()))
                return "Not defined";

            return finishParameter.AsString();
        }

        /// <summary>
        /// Fills the progress model, clamping the value so it never passes the maximum. The empty
        /// Dispatcher.Invoke at Render priority lets queued rendering run first, so the window
        /// repaints while the creation loop occupies the UI thread. A null progress skips all of
        /// this.
        /// </summary>
        private static void UpdateProgress(OperationProgressViewModel progress, int value, int max, string stage, string status)
        {
            if (progress == null)
                return;

            progress.IsIndeterminate = false;
            progress.ProgressMax = Math.Max(max, 1);
            progress.Progress = Math.Min(value, progress.ProgressMax);
            progress.StageText = stage;
            progress.StatusText = status;
            progress.ProgressText = progress.Progress + " / " + progress.ProgressMax;
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Render,
                (Action)(() => { }));
        }
    }

    /// <summary>
    /// Backs the ceiling dialog. Radio-button pairs map onto the two mode fields, each mode change
    /// rebuilds Mappings, and Start hands the collected options to the service.
    /// </summary>
    public class CeilingCreatorViewModel : ObservableObject
    {
        private readonly ExternalCommandData _commandData;
        private readonly CeilingCreatorService _service;
        /// <summary>
        /// Kept for HasSelectedRooms, which reflects the selection at the moment the command
        /// started, not later changes.
        /// </summary>
        private readonly CeilingCreatorPreparation _preparation;
        private CeilingRoomSelectionMode _selectionMode;
        private CeilingHeightMode _heightMode;
        private Level _selectedLevel;
        private int _ceilingHeightMillimeters;
        /// <summary>
        /// Count from the last RefreshMappings; CanStart and RoomsCountText depend on it.
        /// </summary>
        private int _roomsCount;

        /// <summary>
        /// Fills the collections and initial modes before the first RefreshMappings, because
        /// BuildMappings needs CeilingTypes and GetRooms needs the mode and level. The level
        /// defaults to the lowest one, since the prepared list is sorted by elevation.
        /// </summary>
        public CeilingCreatorViewModel(
            ExternalCommandData commandData,
            CeilingCreatorService service,
            CeilingCreatorPreparation preparation)
        {
            _commandData = commandData;
            _service = service;
            _preparation = preparation;
            Levels = new ObservableCollection<Level>(preparation.Levels);
            CeilingTypes = new ObservableCollection<CeilingTypeOption>(preparation.CeilingTypes);
            Mappings = new ObservableCollection<CeilingFinishMapping>();

            _selectedLevel = Levels.FirstOrDefault();
            _selectionMode = preparation.InitialSelectionMode;
            _heightMode = preparation.InitialHeightMode;
            _ceilingHeightMillimeters = preparation.InitialHeightMillimeters;

            StartCommand = new RelayCommand(Start, CanStart);
            CancelCommand = new RelayCommand(Cancel, null);
            RefreshMappings(false);
        }

        public Action<bool> CloseWindow { get; set; }

        public ObservableCollection<Level> Levels { get; }

        public ObservableCollection<CeilingTypeOption> CeilingTypes { get; }

        public ObservableCollection<CeilingFinishMapping> Mappings { get; }

        public bool HasSelectedRooms => _preparation.HasSelectedRooms;

        public string RoomsCountText => _roomsCount.ToString();

        /// <summary>
        /// Each mode property acts only on true, so a radio button being cleared does not change
        /// the mode; the newly checked button sets it.
        /// </summary>
        public bool UseAllRooms
        {
            get => _selectionMode == CeilingRoomSelectionMode.AllRooms;
            set
            {
                if (value) SetSelectionMode(CeilingRoomSelectionMode.AllRooms);
            }
        }

        public bool UseActiveView
        {
            get => _selectionMode == CeilingRoomSelectionMode.ActiveView;
            set
            {
                if (value) SetSelectionMode(CeilingRoomSelectionMode.ActiveView);
            }
        }

        public bool UseSelectedRooms
        {
            get => _selectionMode == CeilingRoomSelectionMode.SelectedRooms;
            set
            {
                if (value) SetSelectionMode(CeilingRoomSelectionMode.SelectedRooms);
            }
        }

        public bool UseRoomsOnLevel
        {
            get => _selectionMode == CeilingRoomSelectionMode.RoomsOnLevel;
            set
            {
                if (value) SetSelectionMode(CeilingRoomSelectionMode.RoomsOnLevel);
            }
        }

        /// <summary>
        /// Changing the level rebuilds the mappings only in level mode; in other modes the level is
        /// ignored by GetRooms.
        /// </summary>
        public Level SelectedLevel
        {
            get => _selectedLevel;
            set
            {
                _selectedLevel = value;
                OnPropertyChanged(nameof(SelectedLevel));
                if (UseRoomsOnLevel)
                    RefreshMappings(false);
            }
        }

        public bool CanSelectLevel => UseRoomsOnLevel;

        public bool UseHighestPoint
        {
            get => _heightMode == CeilingHeightMode.RoomHighestPoint;
            set
            {
                if (value) SetHeightMode(CeilingHeightMode.RoomHighestPoint);
            }
        }

        public bool UseFixedHeight
        {
            get => _heightMode == CeilingHeightMode.FixedHeight;
            set
            {
                if (value) SetHeightMode(CeilingHeightMode.FixedHeight);
            }
        }

        public bool CanEditHeight => UseFixedHeight;

        /// <summary>
        /// Negative input is clamped to zero.
        /// </summary>
        public int CeilingHeightMillimeters
        {
            get => _ceilingHeightMillimeters;
            set
            {
                _ceilingHeightMillimeters = Math.Max(value, 0);
                OnPropertyChanged(nameof(CeilingHeightMillimeters));
            }
        }

        public ICommand StartCommand { get; }

        public ICommand CancelCommand { get; }

        /// <summary>
        /// Raises change notifications for all four mode flags and the level-enable flag so the
        /// bound controls update together, then rebuilds the mappings for the new room set.
        /// </summary>
        private void SetSelectionMode(CeilingRoomSelectionMode mode)
        {
            _selectionMode = mode;
            OnPropertyChanged(nameof(UseAllRooms));
            OnPropertyChanged(nameof(UseActiveView));
            OnPropertyChanged(nameof(UseSelectedRooms));
            OnPropertyChanged(nameof(UseRoomsOnLevel));
            OnPropertyChanged(nameof(CanSelectLevel));
            RefreshMappings(false);
        }

        /// <summary>
        /// Unlike a selection change, a height mode change does not rebuild mappings, because
        /// height plays no part in them.
        /// </summary>
        private void SetHeightMode(CeilingHeightMode mode)
        {
            _heightMode = mode;
            OnPropertyChanged(nameof(UseHighestPoint));
            OnPropertyChanged(nameof(UseFixedHeight));
            OnPropertyChanged(nameof(CanEditHeight));
        }

        /// <summary>
        /// Snapshots the user's type and boundary choice for each finish before clearing, keyed by
        /// ordinal finish name and taking the first mapping on duplicates. After BuildMappings
        /// proposes fresh mappings, any finish seen before gets its old choice back, so switching
        /// modes keeps manual edits. Warnings about rooms without a finish are shown only when
        /// asked, which Start does.
        /// </summary>
        private void RefreshMappings(bool showWarnings)
        {
            var previousMappingsByFinish = Mappings
                .Where(mapping => !string.IsNullOrWhiteSpace(mapping.FinishName))
                .GroupBy(mapping => mapping.FinishName, StringComparer.Ordinal)
                .ToDictionary(
                    group => group.Key,
                    group =>
                    {
                        var mapping = group.First();
                        return new PreservedCeilingMapping(mapping.SelectedCeilingType, mapping.CreateBoundary);
                    },
                    StringComparer.Ordinal);

            var rooms = _service.GetRooms(_selectionMode, SelectedLevel);
            var result = _service.BuildMappings(rooms, CeilingTypes);
            Mappings.Clear();
            foreach (var mapping in result.Mappings)
            {
                if (previousMappingsByFinish.TryGetValue(mapping.FinishName, out var preservedMapping))
                {
                    mapping.SelectedCeilingType = preservedMapping.SelectedCeilingType;
                    mapping.CreateBoundary = preservedMapping.CreateBoundary;
                }

                Mappings.Add(mapping);
            }

            _roomsCount = rooms.Count;
            OnPropertyChanged(nameof(RoomsCountText));

            if (showWarnings && result.RoomsWithoutFinish.Any())
            {
                TaskDialog.Show("Внимание!", "Для помещений:\n" + string.Join(", ", result.RoomsWithoutFinish) + "\nне определена отделка потолка. Уточните значение этого параметра.");
            }
        }

        /// <summary>
        /// Start is enabled only with at least one room, one mapping and one ceiling type, using
        /// the count from the last refresh.
        /// </summary>
        private bool CanStart()
        {
            return _roomsCount > 0 && Mappings.Count > 0 && CeilingTypes.Count > 0;
        }

        /// <summary>
        /// Re-queries the rooms so the model's current state is used, then refreshes mappings with
        /// warnings. Those same rooms, the edited mappings and the height settings go to
        /// CreateCeilings. The progress window always closes in the finally block. The dialog is
        /// closed with true only after a successful run, so an exception leaves it open.
        /// </summary>
        private void Start()
        {
            var rooms = _service.GetRooms(_selectionMode, SelectedLevel);
            if (rooms.Count == 0)
            {
                TaskDialog.Show("Создание потолков", "Выборка помещений для создания потолков пуста. Проверьте режим выбора и стадию помещений.");
                return;
            }

            RefreshMappings(true);

            var progress = new OperationProgressViewModel
            {
                WindowTitle = "Создание потолков",
                Message = "Идет создание потолков по отделке помещений.",
                StageText = "Подготовка",
                StatusText = "Сбор выбранных настроек",
                Progress = 0,
                ProgressMax = Math.Max(rooms.Count, 1),
                ProgressText = "0 / " + Math.Max(rooms.Count, 1),
                CanCancel = false
            };

            var progressWindow = new OperationProgressWindow(
                progress,
                RevitWindowHandleHelper.GetMainWindowHandle(_commandData.Application));
            progressWindow.Show();

            try
            {
                var options = new CeilingCreationOptions
                {
                    Rooms = rooms,
                    Mappings = Mappings.ToList(),
                    HeightMode = _heightMode,
                    FixedHeightMillimeters = CeilingHeightMillimeters
                };

                var result = _service.CreateCeilings(options, progress);
                ShowResult(result);
                CloseWindow?.Invoke(true);
            }
            finally
            {
                progressWindow.Close();
            }
        }

        /// <summary>
        /// Reports elapsed seconds and, when present, one line per failed room from CreateCeilings.
        /// </summary>
        private static void ShowResult(CeilingCreationResult result)
        {
            var message = "Затрачено времени " + result.Elapsed.TotalSeconds + " с.";
            if (result.Errors.Any())
            {
                message = message + "\nОшибки возникли при обработке помещений:\n" + string.Join("\n", result.Errors);
            }

            TaskDialog.Show("Потолки созданы", message);
        }

        private void Cancel()
        {
            CloseWindow?.Invoke(false);
        }

        /// <summary>
        /// Immutable copy of a user's choice, needed because RefreshMappings clears the collection
        /// and replaces it with new mapping objects.
        /// </summary>
        private sealed class PreservedCeilingMapping
        {
            public PreservedCeilingMapping(CeilingTypeOption selectedCeilingType, bool createBoundary)
            {
                SelectedCeilingType = selectedCeilingType;
                CreateBoundary = createBoundary;
            }

            public CeilingTypeOption SelectedCeilingType { get; }

            public bool CreateBoundary { get; }
        }
    }
}
