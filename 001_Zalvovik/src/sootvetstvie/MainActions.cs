/*
 * Builds one floor per room in the configured phase, with each floor's outline also reaching into
 * the door openings on that room's side. Doors are matched to rooms by their FromRoom, and each
 * door's Basic host wall is paired with its joined room-bounding walls. In a transaction that is
 * always rolled back, walls are lowered and their edges read with and without the doors. Edges
 * that disappear with the doors give each opening's footprint. A second, committed transaction
 * extrudes each room outline, unions it with those footprints, turns the bottom face into a floor
 * and stores a text record on the room.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Core;
using Core.Progress;
using Parameter = Autodesk.Revit.DB.Parameter;

namespace sootvetstvie
{
    /// <summary>
    /// Stateless apart from the settings and the MainClasses collections it reads; CreateFloors is
    /// the only entry point and runs every step in sequence.
    /// </summary>
    internal class MainActions
    {
        /// <summary>
        /// A fixed schema id lets Schema.Lookup find the schema that earlier runs registered, so
        /// later runs reuse it instead of registering a new one.
        /// </summary>
        private const string FloorStorageSchemaGuid = "796f2a17-0ba6-4b32-8664-d4d086b10722";

        /// <summary>
        /// Returns a message with the elapsed seconds, followed by the per-room error text when any
        /// room failed. Geometry failures inside the helpers are mostly swallowed, so only per-room
        /// exceptions reach that text.
        /// </summary>
        public string CreateFloors(ExternalCommandData commandData, OperationProgressViewModel progress)
        {
            var doc = commandData.Application.ActiveUIDocument.Document;
            var stopwatch = Stopwatch.StartNew();
            var error = string.Empty;
            var schema = GetOrCreateFloorStorageSchema();

            // All placed door instances in the document; each room later scans this whole list.
            var doorList = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .OfClass(typeof(FamilyInstance))
                .ToElementIds()
                .ToList();
            var roomsAndDoorsFromIt = CollectRoomDoors(doc, doorList, progress);
            var doorAndHostedWalls = CollectDoorHostedWalls(doc, roomsAndDoorsFromIt);
            var wallsCurvesList = CollectDoorOpeningCurves(doc, doorAndHostedWalls);
            FillDoorOpeningResultCurves(doc, wallsCurvesList);
            // Only floor creation reports errors; the earlier stages drop failing elements
            // silently.
            error += CreateRoomFloors(doc, roomsAndDoorsFromIt, wallsCurvesList, schema, progress);
            stopwatch.Stop();

            if (error.Length > 0)
                return $"Затрачено времени {Convert.ToString(stopwatch.Elapsed.TotalSeconds)} сек.\nОшибки возникли при обработке полов в помещениях: {error}";
            return $"Затрачено времени {Convert.ToString(stopwatch.Elapsed.TotalSeconds)} сек.";
        }

        /// <summary>
        /// The schema registered under this id is reused when it already exists; otherwise one is
        /// built with public read access and a single string field, which SaveAreaAndStorageData
        /// fills.
        /// </summary>
        private static Schema GetOrCreateFloorStorageSchema()
        {
            var guid = new Guid(FloorStorageSchemaGuid);
            var existingSchema = Schema.Lookup(guid);
            if (existingSchema != null)
                return existingSchema;

            var builder = new SchemaBuilder(guid);
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("spisok_dannih", typeof(string));
            builder.SetSchemaName("FloorStorage");
            return builder.Finish();
        }

        /// <summary>
        /// Pairs each kept room with the doors whose FromRoom is that room. A room with no doors is
        /// still added with an empty list, so it still gets a floor.
        /// </summary>
        private static List<RoomDoors> CollectRoomDoors(Document doc, List<ElementId> doorList, OperationProgressViewModel progress)
        {
            var source = new List<RoomDoors>();
            // Rooms come from a shared collection filled elsewhere, not from doc.
            var rooms = MainClasses.collectorOfRooms.ToList();
            UpdateProgress(progress, 0, rooms.Count, "Сбор данных", "Поиск дверей в помещениях");

            foreach (var room in rooms)
            {
                // Unplaced rooms (no Location) and rooms with zero area are skipped; they could
                // not give a boundary to extrude.
                if (room == null || room.Location == null || room.Area.Equals(0))
                    continue;
                // The phase is compared as its display string against the configured phase name,
                // so only rooms of that one phase are processed.
                if (room.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename)
                    continue;

                var doorIds = new List<ElementId>();
                // Scans every door for every room, so the cost grows with rooms times doors. Doors
                // without a host, or without a FromRoom, never match any room.
                foreach (var doorId in doorList)
                {
                    try
                    {
                        if (doc.GetElement(doorId) is not FamilyInstance door || door.Host == null)
                            continue;
                        if (door.FromRoom == null)
                            continue;
                        if (door.FromRoom.Id == room.Id)
                            doorIds.Add(doorId);
                    }
                    catch
                    {
                    }
                }

                source.Add(new RoomDoors { RoomWithDoor = room, DoorIdsFromCertainRoom = doorIds });
                // The progress value is the number of rooms kept so far; skipped rooms do not
                // advance it.
                UpdateProgress(progress, source.Count, rooms.Count, "Сбор данных", $"Обработано помещений: {source.Count}");
            }

            return source;
        }

        /// <summary>
        /// Makes one entry per door hosted in a Basic wall. Each entry holds the host wall plus
        /// every wall joined to it that is in the walls category and is room-bounding (parameter
        /// not 0). The host is added last, so the list is never empty.
        /// </summary>
        private static List<doors_hostedwalls> CollectDoorHostedWalls(Document doc, List<RoomDoors> roomsAndDoorsFromIt)
        {
            var source = new List<doors_hostedwalls>();

            foreach (var roomsAndDoors in roomsAndDoorsFromIt)
            {
                foreach (var doorId in roomsAndDoors.DoorIdsFromCertainRoom)
                {
                    var door = doc.GetElement(doorId) as FamilyInstance;
                    var host = door?.Host;
                    if (host is not Wall wall || wall.WallType.Kind != WallKind.Basic)
                        continue;

                    var wallIds = new List<ElementId>();
                    // Joins are read from the host wall, so walls touching the opening through a
                    // join are included as well.
                    var joinedElements = JoinGeometryUtils.GetJoinedElements(doc, host);
                    foreach (var id in joinedElements)
                    {
                        // Family instances are dropped before the category test, so only system
                        // walls remain.
                        if (doc.GetElement(id) is FamilyInstance)
                            continue;
                        if (Utils.GetValueOfID(doc.GetElement(id).Category.Id) != (int)BuiltInCategory.OST_Walls)
                            continue;
                        if (doc.GetElement(id).get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).AsInteger() != 0)
                            wallIds.Add(id);
                    }

                    wallIds.Add(host.Id);
                    source.Add(new doors_hostedwalls { door_id = doorId, walls_ids = wallIds });
                }
            }

            return source;
        }

        /// <summary>
        /// Reads each wall's solid edges twice: once as modelled and once after the doors are
        /// deleted. All edits happen in a transaction that is always rolled back, so the document
        /// is left unchanged, and only the in-memory curves are returned.
        /// </summary>
        private static List<walls_curves> CollectDoorOpeningCurves(Document doc, List<doors_hostedwalls> doorAndHostedWalls)
        {
            var rand = new Random();
            var source = new List<walls_curves>();

            using var transaction = new Transaction(doc, "Временный расчет дверных проемов");
            try
            {
                transaction.Start();
                
                // A failures preprocessor is installed, and failures are cleared after rollback,
                // so warnings raised by the temporary edits are handled inside the transaction.
                FailureHandlingOptions failureHandlingOptions = transaction.GetFailureHandlingOptions();
                FailureHandler preprocessor = new FailureHandler();
                failureHandlingOptions.SetFailuresPreprocessor(preprocessor);
                failureHandlingOptions.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(failureHandlingOptions);

                // Every group instance is ungrouped so the walls and doors inside groups can be
                // changed and deleted below.
                foreach (GroupType groupType in new FilteredElementCollector(doc).OfClass(typeof(GroupType)))
                {
                    if (groupType.Groups.Size <= 0)
                        continue;
                    foreach (Group group in groupType.Groups)
                        group.UngroupMembers();
                }

                doc.Regenerate();
                // Regenerating before and after lowering the walls makes the geometry read next
                // reflect the new base offsets.
                TemporarilyMoveWallBases(doc, doorAndHostedWalls, rand);
                doc.Regenerate();

                var tempDoorIdsToDelete = new List<ElementId>();
                foreach (var doorAndHostedWall in doorAndHostedWalls)
                {
                    foreach (var wallId in doorAndHostedWall.walls_ids)
                    {
                        // First read: the doors are still present, so the wall solids carry the
                        // edges of their openings.
                        var wallEdgeCurves = ReadWallEdgeCurves(doc, wallId, new Options());
                        if (wallEdgeCurves.Count == 0)
                            continue;
                        // A wall shared by several doors gets one entry per door, each with its
                        // own copy of the curves.
                        source.Add(new walls_curves
                        {
                            walls_ids = wallId,
                            door_id = doorAndHostedWall.door_id,
                            curves_full = wallEdgeCurves
                        });
                    }

                    // Each door is deleted once, after all its walls are read, so the second read
                    // sees walls without doors.
                    tempDoorIdsToDelete.Add(doorAndHostedWall.door_id);
                }

                doc.Delete(tempDoorIdsToDelete);
                doc.Regenerate();

                // Non-visible objects are included in the second read; edges matching the first
                // read are what FillDoorOpeningResultCurves treats as belonging to the plain wall.
                var options = new Options
                {
                    IncludeNonVisibleObjects = true
                };
                foreach (var wallsCurves in source)
                    wallsCurves.curves_bez_dverei = ReadWallEdgeCurves(doc, wallsCurves.walls_ids, options);

                // Rolling back discards the ungrouping, wall moves and deletions; the curve
                // objects already read stay usable.
                transaction.RollBack();
            }
            catch
            {
                // On failure the entries read so far are still returned. Some may lack
                // curves_bez_dverei, which FillDoorOpeningResultCurves skips.
                if (transaction.HasStarted())
                    transaction.RollBack();
            }

            return source;
        }

        /// <summary>
        /// Sets every listed wall's base offset to a random value in [-1.999, -1.0] in internal
        /// units. The random values are drawn separately, so neighbouring walls usually end up with
        /// different bottoms. A wall listed for several doors is set again each time, and the last
        /// value wins.
        /// </summary>
        private static void TemporarilyMoveWallBases(Document doc, List<doors_hostedwalls> doorAndHostedWalls, Random random)
        {
            foreach (var doorAndHostedWall in doorAndHostedWalls)
            {
                foreach (var wallId in doorAndHostedWall.walls_ids)
                {
                    try
                    {
                        var element = doc.GetElement(wallId);
                        var baseOffset = element.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET);
                        // A base offset driven by a global parameter cannot be set directly, so it
                        // is detached first.
                        if (baseOffset.GetAssociatedGlobalParameter() != null)
                            baseOffset.DissociateFromGlobalParameter();

                        // random.Next(1000, 2000) yields 1000–1999; dividing by 1000 and negating
                        // gives, for example, 1500 → -1.5.
                        baseOffset.Set(random.Next(1000, 2000) / 1000.0 * -1);

                        // The top is treated as level-bound when the height-type display text
                        // contains any level name, compared as a substring.
                        bool isElevationLevel = false;
                        foreach (var level in MainClasses.Levels)
                        {
                            if (element.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsValueString().Contains(level.Name))
                                isElevationLevel = true;
                        }

                        // An unconnected height is measured from the base, so lowering the base
                        // would also drop the top. Adding 10 keeps the top above where it was,
                        // even after the largest drop of 1.999.
                        if (!isElevationLevel)
                        {
                            var height = element.get_Parameter(BuiltInParameter.WALL_USER_HEIGHT_PARAM);
                            height.Set(height.AsDouble() + 10);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Collects every edge of every solid in the element's geometry as a curve. If anything
        /// throws, the curves gathered so far are returned, possibly none.
        /// </summary>
        private static IList<Curve> ReadWallEdgeCurves(Document doc, ElementId wallId, Options options)
        {
            IList<Curve> curves = new List<Curve>();
            try
            {
                var geometry = doc.GetElement(wallId).get_Geometry(options);
                foreach (var gObj in geometry)
                {
                    if (gObj is not Solid solid || solid == null)
                        continue;
                    foreach (Edge edge in solid.Edges)
                        curves.Add(edge.AsCurve());
                }
            }
            catch
            {
            }

            return curves;
        }

        /// <summary>
        /// Derives each wall entry's opening footprint (curves_itog) and the door's height above it
        /// (dist). It uses the edge midpoints from the two reads made by CollectDoorOpeningCurves.
        /// </summary>
        private static void FillDoorOpeningResultCurves(Document doc, List<walls_curves> wallsCurvesList)
        {
            foreach (var wallsCurves in wallsCurvesList)
            {
                var point = (doc.GetElement(wallsCurves.door_id).Location as LocationPoint).Point;
                IList<Curve> topFaceCurves = new List<Curve>();

                // zLevel becomes the Z of the edge whose midpoint is nearest the door's location
                // point. The 1000 start means edges 1000 or more away are ignored, and zLevel then
                // stays 0.
                var minDist = 1000.0;
                var zLevel = 0.0;
                foreach (var curve in wallsCurves.curves_full)
                {
                    if (point.DistanceTo(curve.Evaluate(0.5, true)) >= minDist)
                        continue;
                    minDist = point.DistanceTo(curve.Evaluate(0.5, true));
                    zLevel = curve.Evaluate(0.5, true).Z;
                }

                // Keeps edges present only while the door exists: none of their midpoints almost
                // equals a midpoint from the door-free read. They must also lie at zLevel, with Z
                // rounded to 2 decimals.
                foreach (var curve in wallsCurves.curves_full)
                {
                    var curveIsBad = false;
                    var pointAtCurve = curve.Evaluate(0.5, true);
                    // Without a door-free read nothing can be told apart, so no edge is kept for
                    // this entry.
                    if (wallsCurves.curves_bez_dverei == null || wallsCurves.curves_bez_dverei.Count == 0)
                        continue;
                    foreach (var curveBezDverei in wallsCurves.curves_bez_dverei)
                    {
                        if (pointAtCurve.IsAlmostEqualTo(curveBezDverei.Evaluate(0.5, true)))
                            curveIsBad = true;
                    }

                    if (!curveIsBad && !topFaceCurves.Contains(curve) && Math.Round(pointAtCurve.Z, 2) == Math.Round(zLevel, 2))
                        topFaceCurves.Add(curve);
                }

                // Finds the kept edge nearest the door point projected to zLevel, and records its
                // midpoint and length.
                var curveLength = 0.0;
                var countCurveLength = 10000.0;
                var pointFromCurve = new XYZ(0, 0, 0);
                var pointFromDoor = new XYZ(point.X, point.Y, zLevel);
                foreach (var curve in topFaceCurves)
                {
                    if (pointFromDoor.DistanceTo(curve.Evaluate(0.5, true)) >= countCurveLength)
                        continue;
                    countCurveLength = pointFromDoor.DistanceTo(curve.Evaluate(0.5, true));
                    pointFromCurve = curve.Evaluate(0.5, true);
                    curveLength = curve.Length;
                }

                if (doc.GetElement(wallsCurves.walls_ids) is not Wall wall)
                    continue;

                // Reach from the nearest edge's midpoint to the opening's far corners across the
                // wall. Example: edge length 3 and wall width 0.5 give sqrt(1.5² + 0.5²) ≈ 1.581,
                // and with the 10% margin 1.739. That covers the opposite long edge (0.5 away) and
                // both short edges (≈1.58 away).
                var criticalLength = Math.Sqrt(Math.Pow(curveLength / 2, 2) + Math.Pow(wall.Width, 2));
                IList<Curve> resultCurves = new List<Curve>();
                foreach (var curve in topFaceCurves)
                {
                    if (pointFromCurve.DistanceTo(curve.Evaluate(0.5, true)) < criticalLength * 1.1)
                        resultCurves.Add(curve);
                }

                wallsCurves.curves_itog = resultCurves;
                // The door point's height above the opening edges.
                wallsCurves.dist = point.Z - zLevel;
            }
        }

        /// <summary>
        /// Creates all floors in one committed transaction. A room that throws adds its name and
        /// message to the returned text, and the loop continues with the next room.
        /// </summary>
        private static string CreateRoomFloors(Document doc, List<RoomDoors> roomsAndDoorsFromIt, List<walls_curves> wallsCurvesList, Schema schema, OperationProgressViewModel progress)
        {
            var error = string.Empty;
            UpdateProgress(progress, 0, roomsAndDoorsFromIt.Count, "Создание", "Создание полов в помещениях");

            using (var trans = new Transaction(doc, "Создание полов"))
            {
                trans.Start();

                foreach (var roomDoors in roomsAndDoorsFromIt)
                {
                    try
                    {
                        CreateFloorInRoom(doc, roomDoors, wallsCurvesList, schema);
                    }
                    catch (Exception ex)
                    {
                        error += roomDoors.RoomWithDoor.Name + " " + ex.Message + Environment.NewLine;
                    }

                    // Progress counts every room, failed or not, and the status reads the value
                    // just set.
                    UpdateProgress(progress, (progress?.Progress ?? 0) + 1, roomsAndDoorsFromIt.Count, "Создание", $"Создано/обработано помещений: {progress?.Progress}");
                }

                trans.Commit();
            }

            return error;
        }

        /// <summary>
        /// The room's outer boundary loop is extruded 20 upward and unioned with the door-opening
        /// prisms. The bottom face of the result becomes the floor on the room's level, and the
        /// inner loops become openings.
        /// </summary>
        private static void CreateFloorInRoom(Document doc, RoomDoors roomDoors, List<walls_curves> wallsCurvesList, Schema schema)
        {
            var storageData = string.Empty;
            var selectedRoom = roomDoors.RoomWithDoor;
            var selectedLevel = selectedRoom.Level;
            var floorType = ResolveFloorTypeForRoom(doc, selectedRoom);

            // The code treats the first loop as the outer outline and any further loops as inner
            // loops, handled by CreateInnerOpenings.
            var roomBoundSegments = selectedRoom.GetBoundarySegments(new SpatialElementBoundaryOptions());
            var outlines = roomBoundSegments.First();
            IList<Curve> boundaryCurves = new List<Curve>();
            foreach (var segment in outlines)
            {
                var curve = segment.GetCurve();
                boundaryCurves.Add(curve);
                // Each start point is recorded as X and Y concatenated with no separator between
                // them, followed by "|".
                storageData += curve.GetEndPoint(0).X.ToString() + curve.GetEndPoint(0).Y + "|";
            }

            CurveLoop loop;
            try
            {
                // The boundary curves are reordered into a contiguous chain before
                // CurveLoop.Create; any failure becomes one exception that names the room.
                var sortedCurves = Utils.SortCurves(boundaryCurves);
                Utils.SortCurvesContiguous(sortedCurves);
                loop = CurveLoop.Create(sortedCurves);
            }
            catch
            {
                throw new InvalidOperationException($"Геометрия помещения {selectedRoom.Name} не позволила создать в нем пол");
            }

            var baseSolid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { loop }, XYZ.BasisZ, 20);
            // storageData is passed by ref so the door text appended there reaches the stored
            // record.
            var unitedSolid = UnionFloorWithDoorOpeningSolids(doc, roomDoors, wallsCurvesList, baseSolid, selectedRoom, ref storageData);
            var floorCurves = ExtractBottomFaceCurves(unitedSolid);

            var floor = Floor.Create(
                doc,
                new List<CurveLoop> { CurveLoop.Create(floorCurves) },
                floorType.Id,
                selectedLevel.Id);
            // After the structural flag is cleared, regeneration makes the computed area and
            // bounding box valid for SaveAreaAndStorageData.
            floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL).Set(0);
            doc.Regenerate();

            CreateInnerOpenings(floor, roomBoundSegments);
            SaveAreaAndStorageData(selectedRoom, floor, schema, storageData);
        }

        /// <summary>
        /// Maps the room's finish text, read from the parameter named in settings, to a floor type
        /// through MainClasses.FinishsAndFloors. An empty or missing finish uses the entry whose
        /// Finish is "Отделка не задана". No matching entry throws, and that error is reported for
        /// the room.
        /// </summary>
        private static FloorType? ResolveFloorTypeForRoom(Document doc, SpatialElement selectedRoom)
        {
            var finish = selectedRoom.LookupParameter(Zalvovik.Settings.Default.fl_finish).AsString();
            var finishAndFloor = string.IsNullOrEmpty(finish)
                ? MainClasses.FinishsAndFloors.FirstOrDefault(t => t.Finish == "Отделка не задана")
                : MainClasses.FinishsAndFloors.FirstOrDefault(t => t.Finish == finish);
            if (finishAndFloor == null)
                throw new InvalidOperationException("Не найдено соответствие типа пола для отделки помещения.");

            return doc.GetElement(new ElementId(finishAndFloor.Id)) as FloorType;
        }

        /// <summary>
        /// Appends a text item for each door hosted in a Basic or Curtain wall, and collects
        /// opening prisms only for Basic-wall doors whose level offset matches the room's lower
        /// offset. The room solid is returned unchanged when no prism was made.
        /// </summary>
        private static Solid UnionFloorWithDoorOpeningSolids(
            Document doc,
            RoomDoors roomDoors,
            List<walls_curves> wallsCurvesList,
            Solid floorSolid,
            SpatialElement selectedRoom,
            ref string storagePayload)
        {
            var wallsSolidList = new List<Solid>();
            foreach (var doorId in roomDoors.DoorIdsFromCertainRoom)
            {
                var door = doc.GetElement(doorId) as FamilyInstance;
                if (!(door?.Host is Wall wall))
                    continue;

                if (wall.WallType.Kind == WallKind.Basic)
                {
                    // Basic-wall doors are recorded by their location point text.
                    storagePayload += ((door.Location as LocationPoint).Point)?.ToString() + "|";
                    // The floor extends under doors whose level offset equals the room's base offset.
                    if (Math.Round(door.get_Parameter(BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM).AsDouble(), 5)
                        == Math.Round(selectedRoom.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET).AsDouble(), 5))
                        AddDoorOpeningSolids(doc, doorId, wallsCurvesList, roomDoors.RoomWithDoor, wallsSolidList);
                }
                else if (wall.WallType.Kind == WallKind.Curtain)
                {
                    // Curtain-wall doors are recorded by HostParameter and never extend the floor;
                    // hosts of other wall kinds add nothing.
                    storagePayload += door.HostParameter + "|";
                }
            }

            if (!wallsSolidList.Any())
                return floorSolid;

            var cutSolid = UnionSolids(wallsSolidList);
            return BooleanOperationsUtils.ExecuteBooleanOperation(floorSolid, cutSolid, BooleanOperationsType.Union);
        }

        /// <summary>
        /// Adds a 20-tall prism for each entry of this door whose footprint has exactly four edges.
        /// The footprint is flattened to the room's location Z, so its base is level with the room
        /// extrusion for the union. Entries that fail are skipped silently.
        /// </summary>
        private static void AddDoorOpeningSolids(Document doc, ElementId doorId, List<walls_curves> wallsCurvesList, Room room, List<Solid> wallSolidList)
        {
            foreach (var wallsCurves in wallsCurvesList.Where(t => t.door_id == doorId))
            {
                try
                {
                    var doorAreaCurves = wallsCurves.curves_itog;
                    if (doorAreaCurves.Count != 4)
                        continue;
                    Utils.SortCurvesContiguous(doorAreaCurves);

                    IList<Curve> openingCurves = new List<Curve>();
                    foreach (var curve in doorAreaCurves)
                    {
                        // Only X and Y come from the wall edge; Z comes from the room, so the
                        // prism's bottom face lies in the room's plane.
                        var start = new XYZ(curve.GetEndPoint(0).X, curve.GetEndPoint(0).Y, (room.Location as LocationPoint).Point.Z);
                        var end = new XYZ(curve.GetEndPoint(1).X, curve.GetEndPoint(1).Y, (room.Location as LocationPoint).Point.Z);
                        openingCurves.Add(Line.CreateBound(start, end));
                    }

                    var closedCurveLoop = CurveLoop.Create(openingCurves);
                    // An open loop could not be extruded, so it is skipped.
                    if (closedCurveLoop.IsOpen())
                        continue;

                    var solid = GeometryCreationUtilities.CreateExtrusionGeometry(new List<CurveLoop> { closedCurveLoop }, XYZ.BasisZ, 20);
                    wallSolidList.Add(solid);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Folds the list into one solid by successive unions. It needs at least one solid, which
        /// the caller's Any check guarantees.
        /// </summary>
        private static Solid UnionSolids(List<Solid> solids)
        {
            var result = solids[0];
            for (var i = 1; i < solids.Count; i++)
                result = BooleanOperationsUtils.ExecuteBooleanOperation(result, solids[i], BooleanOperationsType.Union);
            return result;
        }

        /// <summary>
        /// Takes the first face whose normal at UV (0,0) points straight down, the base cap of an
        /// upward extrusion. All edges of all its loops go into one list. If no such face exists,
        /// the list is empty.
        /// </summary>
        private static List<Curve> ExtractBottomFaceCurves(Solid solid)
        {
            var floorCurves = new List<Curve>();
            foreach (Face face in solid.Faces)
            {
                if (face.ComputeNormal(new UV()).Z != -1)
                    continue;
                foreach (EdgeArray edgeArray in face.EdgeLoops)
                {
                    foreach (Edge edge in edgeArray)
                        floorCurves.Add(edge.AsCurve());
                }

                // Only one bottom face is used.
                break;
            }

            return floorCurves;
        }

        /// <summary>
        /// Boundary loops after the first are cut from the new floor as openings, one opening per
        /// loop.
        /// </summary>
        private static void CreateInnerOpenings(Floor floor, IList<IList<BoundarySegment>> boundarySegments)
        {
            if (boundarySegments.Count <= 1)
                return;

            for (var i = 1; i < boundarySegments.Count; i++)
            {
                var curveArray = new CurveArray();
                foreach (var segment in boundarySegments[i])
                    curveArray.Append(segment.GetCurve());
                floor.Document.Create.NewOpening(floor, curveArray, true);
            }
        }

        /// <summary>
        /// Finishes the record with the floor's computed area and the sum of its bounding box Min
        /// and Max, which is twice the centre. For example, Min (0,0,0) and Max (4,2,0.5) add to
        /// (4,2,0.5). The record is then stored in the room's entity, and SetEntity replaces any
        /// earlier entity of this schema.
        /// </summary>
        private static void SaveAreaAndStorageData(SpatialElement selectedRoom, Floor floor, Schema schema, string storagePayload)
        {
            storagePayload += floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble();
            storagePayload += (floor.get_BoundingBox(null).Min + floor.get_BoundingBox(null).Max);

            // The floor area is written back to the room only when the setting is on, into the
            // parameter it names.
            if (Zalvovik.Settings.Default.calc_fl_area)
                selectedRoom.LookupParameter(Zalvovik.Settings.Default.floor_area)
                    .Set(floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble());

            var field = schema.GetField("spisok_dannih");
            var entity = new Entity(schema);
            entity.Set(field, storagePayload);
            selectedRoom.SetEntity(entity);
        }

        /// <summary>
        /// Does nothing without a progress model. The maximum is kept at 1 or more and the value at
        /// or below it, so an empty run shows 0 / 1.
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
            // An empty Invoke at Render priority on the current thread's dispatcher lets queued
            // work at that priority or higher run first, which includes repainting. This keeps the
            // progress display updating during work on that thread.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));
        }
    }
}
