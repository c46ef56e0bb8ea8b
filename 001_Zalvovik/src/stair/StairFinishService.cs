/*
 * Builds finishing elements around component-built stairs in a Revit document: floors on top
 * faces, walls on side faces, ceilings under bottom faces and riser finishes. Prepare collects
 * what a setup step needs, which is whether stairs exist, a default selection mode, the levels and
 * the usable wall, floor and ceiling types. CreateFinish then resolves the stairs for the chosen
 * mode and walks each stair's runs and landings inside one transaction group. For each run or
 * landing, the planar faces that lie within the stair's bounding box are sorted by orientation and
 * turned into elements, and room and finish parameters are filled afterwards. Before anything is
 * created, CreateFinish snapshots the ids of existing walls into a field. A failure on one face or
 * side is added to the result's messages and does not stop the batch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Core.Progress;
using Transaction = Autodesk.Revit.DB.Transaction;

namespace stair
{
    public partial class StairFinishService
    {
        /// <summary>
        /// Parameter names are matched by exact text on created elements and on floor types, so
        /// editing one of these strings changes which parameter is read or written.
        /// </summary>
        private const string RoomListParameterName = "Th_В каких помещениях";
        private const string FloorCompositionParameterName = "Th_Состав пола";
        private const string FinishElementParameterName = "Th_Элемент отделки";
        private const string FinishAreaParameterName = "Th_Площадь элемента отделки";
        private const string FloorScheduleNumberParameterName = "Th_Номер пола для экспликации";
        private const string FloorScheduleCompositionParameterName = "Th_Состав пола для экспликации";
        private const string StairFinishFlagParameterName = "Th_Служит отделкой лестницы";
        /// <summary>
        /// Text value written into the string flag parameters on the floors created from top faces.
        /// </summary>
        private const string YesValue = "Да";
        private const string RiserFinishApplicationId = "FensaTor.StairRiserFinish";
        private const bool DrawDebugWallProfile = false;
        private const double WallAdjacencyProbeDepth = 0.49212598425196846d;
        private const double WallAdjacencyBlockedAreaRatio = 0.5d;

        private readonly UIApplication _uiapp;
        private readonly UIDocument _uidoc;
        private readonly Document _doc;
        /// <summary>
        /// Replaced at the start of every CreateFinish call, so it holds the walls present before
        /// that call's finishes and not those from earlier calls; it is empty until the first call.
        /// </summary>
        private HashSet<ElementId> _wallIdsExistingBeforeFinish = new HashSet<ElementId>();

        /// <summary>
        /// Needs an active UI document, because the document is read from it straight away.
        /// </summary>
        public StairFinishService(ExternalCommandData commandData)
        {
            CommandData = commandData;
            _uiapp = commandData.Application;
            _uidoc = _uiapp.ActiveUIDocument;
            _doc = _uidoc.Document;
        }

        public ExternalCommandData CommandData { get; }

        /// <summary>
        /// Reads the document and current selection without changing anything. The initial mode
        /// prefers selected stairs, then the active view if it qualifies, and otherwise the whole
        /// project. For example, with nothing selected and a schedule view active, the mode becomes
        /// WholeProject. Levels are sorted by elevation and types by name; only wall types of the
        /// Basic kind are offered.
        /// </summary>
        public StairFinishPreparation Prepare()
        {
            var selectedStairs = GetSelectedStairs();
            var allStairs = GetAllComponentStairs().ToList();
            var canUseActiveView = CanUseActiveViewForStairCollection();

            var preparation = new StairFinishPreparation
            {
                HasStairs = allStairs.Count > 0,
                HasSelectedStairs = selectedStairs.Count > 0,
                CanUseActiveView = canUseActiveView,
                InitialSelectionMode = selectedStairs.Count > 0
                    ? StairFinishSelectionMode.SelectedStairs
                    : canUseActiveView
                        ? StairFinishSelectionMode.ActiveView
                        : StairFinishSelectionMode.WholeProject,
                Levels = new FilteredElementCollector(_doc)
                    .OfClass(typeof(Level))
                    .Cast<Level>()
                    .OrderBy(level => level.Elevation)
                    .ToList(),
                WallTypes = new FilteredElementCollector(_doc)
                    .OfClass(typeof(WallType))
                    .Cast<WallType>()
                    .Where(wallType => wallType.Kind == WallKind.Basic)
                    .OrderBy(wallType => wallType.Name)
                    .ToList(),
                FloorTypes = new FilteredElementCollector(_doc)
                    .OfClass(typeof(FloorType))
                    .Cast<FloorType>()
                    .OrderBy(floorType => floorType.Name)
                    .ToList(),
                CeilingTypes = new FilteredElementCollector(_doc)
                    .OfClass(typeof(CeilingType))
                    .Cast<CeilingType>()
                    .OrderBy(ceilingType => ceilingType.Name)
                    .ToList()
            };

            return preparation;
        }

        /// <summary>
        /// Decides whether stairs can be collected through the active view. A null view or a view
        /// template is rejected before its type is checked, and any view type not listed, such as a
        /// schedule or a sheet, returns false.
        /// </summary>
        private bool CanUseActiveViewForStairCollection()
        {
            var activeView = _doc.ActiveView;
            if (activeView == null || activeView.IsTemplate)
            {
                return false;
            }

            switch (activeView.ViewType)
            {
                case ViewType.FloorPlan:
                case ViewType.CeilingPlan:
                case ViewType.Elevation:
                case ViewType.ThreeD:
                case ViewType.EngineeringPlan:
                case ViewType.AreaPlan:
                case ViewType.Section:
                case ViewType.Detail:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Resolves the stairs, snapshots the existing walls, ensures the parameter bindings in
        /// their own transaction, and then finishes each stair in order. Schedules are created
        /// last, only when requested, and only after every stair has been processed. All of these
        /// transactions run inside one named transaction group.
        /// </summary>
        public StairFinishResult CreateFinish(StairFinishOptions options, OperationProgressViewModel progress)
        {
            // Materialised so that the count used for progress and the loop matches the stairs
            // actually processed, and so that the collector is enumerated only once.
            var stairs = GetStairs(options).ToList();
            var result = new StairFinishResult();
            _wallIdsExistingBeforeFinish = new HashSet<ElementId>(new FilteredElementCollector(_doc)
                .OfClass(typeof(Wall))
                .WhereElementIsNotElementType()
                .Select(element => element.Id));
            // The "R" format with the invariant culture traces the exact thickness value no matter
            // what the user's locale is.
            Trace("CreateFinish start. Stairs=" + stairs.Count +
                  ", CreateSideWalls=" + options.CreateSideWalls +
                  ", CreateTopFloors=" + options.CreateTopFloors +
                  ", CreateBottomCeilings=" + options.CreateBottomCeilings +
                  ", CreateRiserFinishes=" + options.CreateRiserFinishes +
                  ", RiserFinishTypeName=" + options.RiserFinishTypeName +
                  ", RiserFinishThicknessMm=" + options.RiserFinishThicknessMm.ToString("R", CultureInfo.InvariantCulture));
            // Math.Max keeps the progress total at least 1, so a run with zero stairs still
            // reports a valid range.
            UpdateProgress(progress, 0, Math.Max(stairs.Count, 1), "Подготовка", "Найдено лестниц: " + stairs.Count);

            ExecuteInTransactionGroup("Отделка лестниц", () =>
            {
                // Runs before any finish is created, so the parameters written later on floors and
                // walls are set up before the first write.
                ExecuteInTransaction("Подготовка параметров отделки лестниц",
                    EnsureStairFinishParameterBindings);

                for (var index = 0; index < stairs.Count; index++)
                {
                    var stair = stairs[index];
                    // Counts stairs that were attempted, including those whose faces all failed.
                    result.ProcessedStairs++;
                    UpdateProgress(progress, index + 1, stairs.Count, "Создание отделки", "Лестница Id " + stair.Id);
                    Trace("CreateStairFinish start. StairId=" + stair.Id);
                    CreateStairFinish(stair, options, result);
                    Trace("CreateStairFinish completed. StairId=" + stair.Id);
                }

                if (options.CreateSchedules)
                {
                    ExecuteInTransaction("Создание спецификаций отделки лестниц",
                        () => CreateSchedules(options));
                }
            });

            UpdateProgress(progress, stairs.Count, Math.Max(stairs.Count, 1), "Готово", "Отделка лестниц создана");
            Trace("CreateFinish completed. CreatedWalls=" + result.CreatedWalls +
                  ", CreatedFloors=" + result.CreatedFloors +
                  ", CreatedCeilings=" + result.CreatedCeilings +
                  ", CreatedRiserFinishes=" + result.CreatedRiserFinishes +
                  ", Messages=" + result.Messages.Count);

            return result;
        }

        /// <summary>
        /// Maps the selection mode to a stair sequence. ActiveView collects only stairs visible in
        /// the active view, Level filters all component stairs through IsStairOnLevel, and
        /// WholeProject or any other value returns every component stair.
        /// </summary>
        private IEnumerable<Stairs> GetStairs(StairFinishOptions options)
        {
            switch (options.SelectionMode)
            {
                case StairFinishSelectionMode.SelectedStairs:
                    return GetSelectedStairs();

                case StairFinishSelectionMode.ActiveView:
                    return new FilteredElementCollector(_doc, _doc.ActiveView.Id)
                        .OfCategory(BuiltInCategory.OST_Stairs)
                        .WhereElementIsNotElementType()
                        .Cast<Element>()
                        .Where(element => Stairs.IsByComponent(_doc, element.Id))
                        .Cast<Stairs>();

                case StairFinishSelectionMode.Level:
                    return GetAllComponentStairs()
                        .Where(stair => IsStairOnLevel(stair, options.SelectedLevel));

                default:
                    return GetAllComponentStairs();
            }
        }

        /// <summary>
        /// Returns a lazy query, so each enumeration runs the collector again against the current
        /// document.
        /// </summary>
        private IEnumerable<Stairs> GetAllComponentStairs()
        {
            return new FilteredElementCollector(_doc)
                .OfCategory(BuiltInCategory.OST_Stairs)
                .WhereElementIsNotElementType()
                .Cast<Element>()
                .Where(element => Stairs.IsByComponent(_doc, element.Id))
                .Cast<Stairs>();
        }

        /// <summary>
        /// Selected elements that are not Stairs, such as a single run or landing, are dropped by
        /// OfType, which also skips ids that resolve to null.
        /// </summary>
        private List<Stairs> GetSelectedStairs()
        {
            return _uidoc.Selection.GetElementIds()
                .Select(id => _doc.GetElement(id))
                .OfType<Stairs>()
                .Where(stair => Stairs.IsByComponent(_doc, stair.Id))
                .ToList();
        }

        /// <summary>
        /// Tests whether the stair's vertical extent overlaps the band from the given level up to
        /// the next higher level. When there is no higher level, the band is 20 units tall. For
        /// example, with the level at 0 and the next at 10, a stair spanning Z 8 to 14 matches. The
        /// bounds are inclusive, so a stair starting exactly at 10 also matches the lower level.
        /// </summary>
        private bool IsStairOnLevel(Stairs stair, Level level)
        {
            if (level == null)
            {
                return false;
            }

            var bounds = stair.get_BoundingBox(null);
            if (bounds == null)
            {
                return false;
            }

            // The levels are queried again for each stair; the nearest higher elevation forms the
            // top of the band.
            var nextLevel = new FilteredElementCollector(_doc)
                .OfClass(typeof(Level))
                .Cast<Level>()
                .Where(candidate => candidate.Elevation > level.Elevation)
                .OrderBy(candidate => candidate.Elevation)
                .FirstOrDefault();

            var upperElevation = nextLevel != null
                ? nextLevel.Elevation
                : level.Elevation + 20d;

            return bounds.Max.Z >= level.Elevation && bounds.Min.Z <= upperElevation;
        }

        /// <summary>
        /// The stair's bounding box is passed down so that run and landing faces lying outside it
        /// are ignored. Runs are handled first, then landings, and riser finishes are created once
        /// per stair at the end.
        /// </summary>
        private void CreateStairFinish(Stairs stair, StairFinishOptions options, StairFinishResult result)
        {
            var stairBounds = stair.get_BoundingBox(null);

            foreach (var runId in stair.GetStairsRuns())
            {
                var run = _doc.GetElement(runId) as StairsRun;
                if (run == null)
                {
                    continue;
                }

                CreateRunFinish(stair, run, stairBounds, options, result);
            }

            foreach (var landingId in stair.GetStairsLandings())
            {
                var landing = _doc.GetElement(landingId) as StairsLanding;
                if (landing == null)
                {
                    continue;
                }

                CreateLandingFinish(stair, landing, stairBounds, options, result);
            }

            if (options.CreateRiserFinishes)
            {
                CreateStairRiserFinish(stair, stairBounds, options, result);
            }
        }

        /// <summary>
        /// The run frame, when it can be read, gives the across direction that is used to build one
        /// wall per outer side. Without the frame, a message is recorded and the side walls fall
        /// back to one wall per vertical face. Each element kind is created only when its option is
        /// on and a type has been chosen.
        /// </summary>
        private void CreateRunFinish(Stairs stair, StairsRun run, BoundingBoxXYZ stairBounds, StairFinishOptions options, StairFinishResult result)
        {
            StairFinishService.RunFrame frame;
            if (!TryGetRunFrame(run, out frame))
            {
                result.Messages.Add("Марш Id " + run.Id + ": направление не определено по отпечатку, боковые грани будут искаться только по вертикальности.");
            }

            // Materialised because the same face list is filtered again by the floor, wall and
            // ceiling steps.
            var faces = GetPlanarFaces(run)
                .Where(face => IsFaceInsideBounds(face, stairBounds))
                .ToList();

            if (options.CreateTopFloors && options.TopFloorType != null)
            {
                CreateFloorsFromTopFaces(faces, options.TopFloorType, result);
            }

            if (options.CreateSideWalls && options.SideWallType != null)
            {
                if (frame == null)
                {
                    CreateWallsFromSideFaces(faces.Where(IsVerticalFace), options.SideWallType, result);
                }
                else
                {
                    CreateRunOuterSideWalls(faces, frame, options.SideWallType, result);
                }
            }

            if (options.CreateBottomCeilings && options.BottomCeilingType != null)
            {
                CreateCeilingsFromBottomFaces(faces, options.BottomCeilingType, result);
            }
        }

        /// <summary>
        /// A landing with no usable faces is reported once and skipped. Landings never use a run
        /// frame, so their side walls are always built face by face from vertical faces.
        /// </summary>
        private void CreateLandingFinish(Stairs stair, StairsLanding landing, BoundingBoxXYZ stairBounds, StairFinishOptions options, StairFinishResult result)
        {
            var faces = GetPlanarFaces(landing)
                .Where(face => IsFaceInsideBounds(face, stairBounds))
                .ToList();

            if (!faces.Any())
            {
                result.Messages.Add("Площадка Id " + landing.Id + " пропущена: не удалось прочитать геометрию.");
                return;
            }

            if (options.CreateTopFloors && options.TopFloorType != null)
            {
                CreateFloorsFromTopFaces(faces, options.TopFloorType, result);
            }

            if (options.CreateSideWalls && options.SideWallType != null)
            {
                CreateWallsFromSideFaces(faces.Where(IsVerticalFace), options.SideWallType, result);
            }

            if (options.CreateBottomCeilings && options.BottomCeilingType != null)
            {
                CreateCeilingsFromBottomFaces(faces, options.BottomCeilingType, result);
            }
        }

        /// <summary>
        /// Top faces are ordered from lowest to highest centre and created in one shared
        /// transaction. Each face has its own try/catch, so one failure does not abort the rest. A
        /// floor is counted only after all of its parameters are written, so an exception after
        /// creation leaves that floor in place but uncounted.
        /// </summary>
        private void CreateFloorsFromTopFaces(IEnumerable<PlanarFace> faces, FloorType floorType, StairFinishResult result)
        {
            var topFaces = faces
                .Where(IsTopFace)
                .OrderBy(face => GetFaceCenter(face).Z)
                .ToList();
            if (!topFaces.Any())
            {
                return;
            }

            ExecuteInTransaction("Создание отделочных перекрытий лестницы", () =>
            {
                foreach (var face in topFaces)
                {
                    try
                    {
                        var floor = CreateFloorFromHorizontalFace(face, floorType);
                        // The room is found from the face centre; FillRoomListParameter receives
                        // whatever FindRoomForPoint returns, including a result for a point
                        // outside any room.
                        FillRoomListParameter(floor, FindRoomForPoint(GetFaceCenter(face)));
                        SetStringParameter(floor, FinishElementParameterName, YesValue);
                        SetDoubleParameter(floor, FinishAreaParameterName, face.Area);
                        // The schedule number is derived from the floor type's composition text,
                        // and the same composition text is also copied into the floor's schedule
                        // composition parameter.
                        SetStringParameter(floor, FloorScheduleNumberParameterName,
                            GetRiserScheduleNumberForComposition(ReadStringParameter(floorType, FloorCompositionParameterName)));
                        SetStringParameter(floor, FloorScheduleCompositionParameterName,
                            ReadStringParameter(floorType, FloorCompositionParameterName));
                        SetStringParameter(floor, StairFinishFlagParameterName, YesValue);
                        result.CreatedFloors++;
                    }
                    catch (Exception exception)
                    {
                        TraceException("Top stair face skipped during batched floor creation.", exception);
                        result.Messages.Add("Верхняя грань лестницы пропущена: " + exception.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Side faces are processed from largest to smallest area. A face for which
        /// IsSideFaceOpenForFinish returns false is traced and skipped. The wall is created first,
        /// and its room parameters are then filled in a separate transaction, using a room looked
        /// up along the face normal.
        /// </summary>
        private void CreateWallsFromSideFaces(IEnumerable<PlanarFace> faces, WallType wallType, StairFinishResult result)
        {
            foreach (var face in faces.OrderByDescending(face => face.Area))
            {
                try
                {
                    if (!IsSideFaceOpenForFinish(face))
                    {
                        Trace("Side face skipped because it is adjacent to existing wall. Center=" +
                              FormatPoint(GetFaceCenter(face)) + ", Normal=" + FormatPoint(face.FaceNormal));
                        continue;
                    }

                    var wall = CreateProfileWallFromFace(face, wallType);
                    var room = FindRoomForSideFace(face, face.FaceNormal);
                    ExecuteInTransaction("Заполнение параметров отделочной стены лестницы", () =>
                    {
                        FillWallRoomParameters(wall, room);
                    });
                    result.CreatedWalls++;
                }
                catch (Exception exception)
                {
                    result.Messages.Add("Боковая грань лестницы пропущена: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Splits the run's faces into those on the minimum and maximum across sides of the frame.
        /// Each side is handed off as a group so that it can become one wall. The sign of -1 or +1
        /// flips the frame's across direction so it points toward the side being finished.
        /// </summary>
        private void CreateRunOuterSideWalls(IReadOnlyCollection<PlanarFace> faces, StairFinishService.RunFrame frame, WallType wallType, StairFinishResult result)
        {
            var minFaces = faces
                .Where(face => IsRunOuterSideFace(face, frame, false))
                .ToList();
            var maxFaces = faces
                .Where(face => IsRunOuterSideFace(face, frame, true))
                .ToList();

            CreateRunOuterSideWall(minFaces, frame, frame.MinAcross, -1d, wallType, result);
            CreateRunOuterSideWall(maxFaces, frame, frame.MaxAcross, 1d, wallType, result);
        }

        /// <summary>
        /// An empty side creates nothing. A side that IsRunSideOpenForFinish reports as not open is
        /// traced and skipped, with no message added.
        /// </summary>
        private void CreateRunOuterSideWall(IReadOnlyCollection<PlanarFace> faces, StairFinishService.RunFrame frame, double across, double sideSign, WallType wallType, StairFinishResult result)
        {
            if (!faces.Any())
            {
                return;
            }

            if (!IsRunSideOpenForFinish(faces, frame.Across.Multiply(sideSign)))
            {
                Trace("Run side wall skipped because stair side is adjacent to existing wall. FaceCount=" + faces.Count + ", SideSign=" + sideSign.ToString(CultureInfo.InvariantCulture));
                return;
            }

            try
            {
                // Offsets the wall's centre plane by half the wall width beyond the face line, on
                // the finished side. For example, an across value of 2.0, a width of 0.1 and a
                // sign of -1 give 1.95, while an across value of 3.0 with a sign of +1 gives 3.05.
                var profileAcross = across + sideSign * wallType.Width / 2d;
                // The profile is built from the side's faces and then projected onto the plane at
                // profileAcross, so that every loop point lies in the wall plane.
                var profile = CreateRunSideProfile(faces, frame, profileAcross, frame.Across.Multiply(sideSign));
                profile = ProjectProfileToWallPlane(profile, frame, profileAcross, frame.Across.Multiply(sideSign));
                Trace("Run side profile prepared. Faces=" + faces.Count +
                      ", SideSign=" + sideSign.ToString(CultureInfo.InvariantCulture) +
                      ", SourceAcross=" + across.ToString("R", CultureInfo.InvariantCulture) +
                      ", WallWidth=" + wallType.Width.ToString("R", CultureInfo.InvariantCulture) +
                      ", ProfileAcross=" + profileAcross.ToString("R", CultureInfo.InvariantCulture));
                Trace(DescribeProfile(profile, frame));
                // When profile moving is on, the loop is translated by a fixed offset before the
                // wall is created, and a failure later in this path is rethrown instead of trying
                // the fallback.
                if (MoveSideWallProfilesForCreationTest)
                {
                    profile = TransformLoop(profile, Transform.CreateTranslation(SideWallProfileTestOffset));
                    Trace("Side wall profile was moved for Wall.Create test. Offset=" + FormatPoint(SideWallProfileTestOffset));
                }

                // When drawing is on, the profile is drawn as model lines and the method returns
                // without creating or counting a wall.
                if (DrawSideWallProfilesAsModelLines)
                {
                    DrawProfileModelLines(profile, frame.Across.Multiply(sideSign));
                    Trace("Side wall profile was drawn as model lines instead of Wall.Create.");
                    return;
                }

                // Creation tries a wall from the arbitrary profile with an explicit normal first.
                // If that fails, and the fallback is allowed, it tries a rectangular wall with
                // openings cut from the profile. Any rethrown exception reaches the outer catch,
                // which records a message for this side.
                Wall wall;
                try
                {
                    Trace("Trying Wall.Create with arbitrary profile and explicit normal.");
                    wall = CreateProfileWallFromLoop(profile, wallType, frame.Across.Multiply(sideSign));
                    Trace("Wall.Create with arbitrary profile completed. WallId=" + wall.Id);
                }
                catch (Exception wallCreateException)
                {
                    if (MoveSideWallProfilesForCreationTest)
                    {
                        TraceException("Moved Wall.Create with arbitrary profile failed. Fallback is disabled for this diagnostic test.", wallCreateException);
                        throw;
                    }

                    if (!UseRectangularWallOpeningFallback)
                    {
                        TraceException("Wall.Create with arbitrary profile failed. Rectangular wall with openings fallback is disabled.", wallCreateException);
                        throw;
                    }

                    TraceException("Wall.Create with arbitrary profile failed. Trying rectangular wall with openings.", wallCreateException);
                    try
                    {
                        wall = CreateRectangularWallWithProfileOpenings(profile, frame, profileAcross, wallType);
                        Trace("Rectangular wall with openings completed. WallId=" + wall.Id);
                    }
                    catch (Exception openingException)
                    {
                        TraceException("Rectangular wall with openings failed.", openingException);
                        throw;
                    }
                }

                // The room is looked up from all the side's faces in the finishing direction, and
                // it is written in its own transaction after the wall exists.
                var room = FindRoomForSideFaces(faces, frame.Across.Multiply(sideSign));
                ExecuteInTransaction("Заполнение параметров отделочной стены лестницы", () =>
                {
                    FillWallRoomParameters(wall, room);
                });
                result.CreatedWalls++;
            }
            catch (Exception exception)
            {
                TraceException("CreateRunOuterSideWall failed.", exception);
                result.Messages.Add("Боковая сторона марша не создана одной сложной стеной: " + exception.Message);
            }
        }

        /// <summary>
        /// Bottom faces are created from largest to smallest area in one shared transaction. A face
        /// that throws is traced and reported, and the remaining faces still run. Only room
        /// parameters are filled on ceilings; the finish and schedule parameters used for floors
        /// are not set here.
        /// </summary>
        private void CreateCeilingsFromBottomFaces(IEnumerable<PlanarFace> faces, CeilingType ceilingType, StairFinishResult result)
        {
            var bottomFaces = faces
                .Where(IsBottomFace)
                .OrderByDescending(face => face.Area)
                .ToList();
            if (!bottomFaces.Any())
            {
                return;
            }

            ExecuteInTransaction("Создание отделочных потолков лестницы", () =>
            {
                foreach (var face in bottomFaces)
                {
                    try
                    {
                        var ceiling = CreateCeilingFromBottomFace(face, ceilingType);
                        FillRoomListParameter(ceiling, FindRoomForPoint(GetFaceCenter(face)));
                        result.CreatedCeilings++;
                    }
                    catch (Exception exception)
                    {
                        TraceException("Bottom stair face skipped during batched ceiling creation.", exception);
                        result.Messages.Add("Нижняя грань лестницы пропущена: " + exception.Message);
                    }
                }
            });
        }
    }
}
