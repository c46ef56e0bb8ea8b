/*
 * Calculates baseboard quantities for the rooms in PlintusMainSettings and writes them to five Th_
 * parameters on each room. It can also build a room schedule that shows those parameters. Start
 * does all the writing inside one transaction. It first pairs rooms with their doors. Then, for
 * each room whose finish settings allow it, it builds the room solid and walks each boundary loop
 * (rotated by StartFromCorner, filtered by RemoveSeparators) to merge collinear segments into runs
 * and count corners. Finally it cuts door openings and GetFacadeLineFromRoom spans out of the runs
 * and counts connectors from the board length.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Zalvovik.Core;
using Core;
using Core.Progress;
using Settings = Zalvovik.Settings;

namespace plintus
{
    /// <summary>
    /// Holds no fields: every method works only on its arguments and the Revit model they reach, so
    /// parameter writes depend on the transaction that Start or CreateSchedulePlintus opens.
    /// </summary>
    class PlintusActions
    {
        /// <summary>
        /// Returns a new list in the same order. It drops segments bordered by room separation
        /// lines and segments bordered by walls whose type kind is not Basic. Segments with no
        /// bordering element are kept.
        /// </summary>
        public List<BoundarySegment> RemoveSeparators(List<BoundarySegment> lbs_all, Document Doc)
        {
            List<BoundarySegment> list = new List<BoundarySegment>();
            foreach (BoundarySegment boundarySegment in lbs_all)
            {
                // An id of -1 is the invalid element id a segment carries when no element bounds
                // it, so such segments skip the lookups and are kept.
                if (boundarySegment.ElementId.ToString() != "-1")
                {
                    // Any exception in the lookups, such as a null element or a missing category,
                    // is swallowed and the segment is kept.
                    try
                    {
                        if (Doc.GetElement(boundarySegment.ElementId).Category.Id == (Doc.Settings.Categories[BuiltInCategory.OST_RoomSeparationLines].Id))
                            continue;
                        // The category test runs before the cast, so the cast to Wall only sees
                        // wall elements; curtain and stacked walls are the kinds dropped here.
                        if (Doc.GetElement(boundarySegment.ElementId).Category.Id == (Doc.Settings.Categories[BuiltInCategory.OST_Walls].Id)
                            && (Doc.GetElement(boundarySegment.ElementId) as Wall).WallType.Kind != WallKind.Basic)
                            continue;
                    }
                    catch { }
                }
                list.Add(boundarySegment);
            }
            return list;
        }
        /// <summary>
        /// Rotates the loop so it begins with the segment right after the first corner found. A run
        /// of collinear segments then never straddles the end and start of the list, which the run
        /// walk in Start relies on.
        /// </summary>
        public List<BoundarySegment> StartFromCorner(List<BoundarySegment> lbs1)
        {
            int StartIndex = 0;
            for (int i = 0; i < lbs1.Count; i++) // Количество итераций равняется количеству сегментов - 1, так происходит из - за цикла, где идет обращение по индексу i + 1. 
            {
                if (i == lbs1.Count - 1) break;
                XYZ p1curv1 = lbs1[i].GetCurve().GetEndPoint(0);
                XYZ p2curv1 = lbs1[i].GetCurve().GetEndPoint(1);
                XYZ p1curv2 = lbs1[i + 1].GetCurve().GetEndPoint(0);
                XYZ p2curv2 = lbs1[i + 1].GetCurve().GetEndPoint(1);
                // x1 points backward along segment i and x2 forward along segment i + 1. An angle
                // of π means both segments head the same way, so the pair is collinear and no
                // corner lies between them. Radians are rounded to three decimals, so deviations
                // under about 0.0005 count as straight.
                XYZ x1 = p1curv1 - p2curv1;
                XYZ x2 = p2curv2 - p1curv2;
                if (Math.Round(x1.AngleTo(x2), 3) == Math.Round(Math.PI, 3))
                {
                    continue;
                }
                else
                {
                    // Example: for segments A, B, C, D where A and B are collinear and B turns
                    // into C, i = 0 continues and i = 1 gives StartIndex 2. The result is C, D, A,
                    // B, with the B–C corner at the wrap point.
                    StartIndex = i + 1;
                    break;
                }
            }
            //Сборка новой коллекции с учетом старотового сегмента
            List<BoundarySegment> lbs2 = new List<BoundarySegment>();
            // StartIndex stays 0 when no corner is found among the first Count - 1 pairs or when
            // the list has fewer than two segments. In that case the input list instance itself is
            // returned, not a copy.
            if (StartIndex != 0)
            {
                for (int i = StartIndex; i < lbs1.Count; i++)
                {
                    lbs2.Add(lbs1[i]);
                }
                for (int i = 0; i < StartIndex; i++)
                {
                    lbs2.Add(lbs1[i]);
                }
            }
            else lbs2 = lbs1;
            return lbs2;
        }
        /// <summary>
        /// A door belongs to the room when the room on either side (ToRoom or FromRoom) has the
        /// room's id, so a door between two selected rooms belongs to both. Any exception while
        /// reading these properties gives false.
        /// </summary>
        public bool IsInRoom(Room room, FamilyInstance f)
        {
            ElementId ElId_r = room.Id;
            try
            {
                if (f.ToRoom != null)
                {
                    if (f.ToRoom.Id == ElId_r)
                    {
                        return true;
                    }
                }
                if (f.FromRoom != null)
                {
                    if (f.FromRoom.Id == ElId_r)
                    {
                        return true;
                    }
                }
                return false;
            }
            catch { return false; }
        }
        /// <summary>
        /// Pairs each selected room with every door that opens into it. The door collector is
        /// rebuilt for each room, so the work grows as selected rooms times doors in the whole
        /// document.
        /// </summary>
        public List<DoorRoomRelation> GetDoorAndRoomRelations(PlintusMainSettings plintusMainSettings)
        {
            List<DoorRoomRelation> doorRoomRelations = new List<DoorRoomRelation>();
            foreach (Room room in plintusMainSettings.Rooms)
            {
                foreach (FamilyInstance f in new FilteredElementCollector(plintusMainSettings.Doc).OfCategory(BuiltInCategory.OST_Doors).OfClass(typeof(FamilyInstance)))
                {
                    try
                    {
                        // A host that is not a Wall makes the cast null, and the resulting
                        // exception lands in the catch; either way, doors not hosted in a Basic
                        // wall are skipped.
                        if ((f.Host as Wall).WallType.Kind != WallKind.Basic)
                            continue;
                    }
                    catch
                    {
                        continue;
                    }
                    if (!IsInRoom(room, f))
                        continue;
                    double lenght = 0;
                    double height = 0;
                    // Utils.ProemHW fills lenght and height for the door. lenght becomes
                    // DoorLenght, and Start steps half of it to each side of the door's centre
                    // when cutting runs.
                    Utils.ProemHW(plintusMainSettings.Doc, f.Id, out lenght, out height);
                    doorRoomRelations.Add(new DoorRoomRelation()
                    {
                        DoorId = f.Id,
                        RoomId = room.Id,
                        DoorLenght = lenght,
                    });
                }
            }
            return doorRoomRelations;
        }
        /// <summary>
        /// All parameter writes happen in one transaction and are committed together at the end. If
        /// an exception escapes the loop, disposing the uncommitted transaction rolls every room
        /// back. Per-room failures are appended to AplText and shown with the elapsed time
        /// afterwards.
        /// </summary>
        public void Start(PlintusMainSettings plintusMainSettings, OperationProgressViewModel progress = null)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            string AplText = "";
            // Progress is advanced once per room before that room's work, so the bar counts rooms
            // started, not rooms finished.
            UpdateProgress(progress, 0, plintusMainSettings.Rooms.Count, "Подготовка", "Поиск дверей в помещениях");
            using (Transaction t = new Transaction(plintusMainSettings.Doc, "Подсчет плинтусов"))
            {
                t.Start();
                //Площадь для расчета засчета дверей
                List<DoorRoomRelation> doorRoomRelations = GetDoorAndRoomRelations(plintusMainSettings);
                // Counts every room entered, including rooms later skipped when their solid fails,
                // so progress still reaches the total.
                int processedRooms = 0;
                foreach (Room room in plintusMainSettings.Rooms)
                {
                    int facadeIntersectCount = 0;
                    processedRooms++;
                    UpdateProgress(progress, processedRooms, plintusMainSettings.Rooms.Count, "Расчет", $"Обработано помещений: {processedRooms}");
                    //Проверка на то было ли назначено в окне ОТДЕЛКИ плинтуса...
                    bool RoomDoFlag = true;
                    // A room is excluded when some settings entry applies to it and has Do
                    // switched off. An entry applies when its Otdelka equals the room's base
                    // finish text. When that text is null (parameter missing or unset), every
                    // entry applies, so any entry with Do off excludes the room. Excluded rooms
                    // have all five Th_ results reset to zero.
                    foreach (PlintusCalculateSettings plintusSet in plintusMainSettings.MainList)
                    {
                        if (room.LookupParameter(Settings.Default.base_finish)?.AsString() == null
                            | room.LookupParameter(Settings.Default.base_finish)?.AsString() == plintusSet.Otdelka)
                        {
                            if (plintusSet.Do == false)
                            {
                                RoomDoFlag = false;
                                break;
                            }
                        }
                    }
                    //Работа с помещениями с отделками или отсутсвующей отделкой
                    if (RoomDoFlag == false)
                    {
                        //зануление параметров
                        room.LookupParameter("Th_Количество внешних углов").Set(0);
                        room.LookupParameter("Th_Количество внутренних углов").Set(0);
                        room.LookupParameter("Th_Количество соединителей").Set(0);
                        room.LookupParameter("Th_Количество заглушек").Set(0);
                        room.LookupParameter("Th_Длина плинтуса").Set(0.0);
                    }
                    else
                    {
                        var pt = ((room.Location as LocationPoint).Point);
                        // roomZ is the room's location point elevation plus ROOM_UPPER_OFFSET;
                        // doors whose location point lies above it are ignored when cutting
                        // openings.
                        var roomZ = pt.Z + room.get_Parameter(BuiltInParameter.ROOM_UPPER_OFFSET).AsDouble();
                        Solid RoomSolid = null;
                        // The room solid is used later to tell inner corners from outer ones. If
                        // it cannot be built, the room is logged and skipped with continue,
                        // leaving its Th_ parameters untouched rather than zeroed.
                        try
                        {
                            var calc = new SpatialElementGeometryCalculator(plintusMainSettings.Doc);
                            var res = calc.CalculateSpatialElementGeometry(room);
                            RoomSolid = res.GetGeometry();
                        }
                        catch (Exception ex)
                        {
                            AplText += "В помещении: " + room.Name + " возникли ошибки при построении solid: " + ex.Message + Environment.NewLine;
                            continue;
                        }
                        // len is summed in Revit internal units (feet) over every boundary segment
                        // walked, then reduced by the door and embedded-wall spans cut out.
                        double len = 0.0; // общая длина плинтуса
                        int Extcorn = 0; // количество внешних углов
                        int Intcorn = 0; // количество внутренних углов
                        int Soed = 0; // количество соединителей
                        int Zagl = 0; // количество заглушек
                        // ListNGW gets one granitzy per continuous run. aa holds the runs after
                        // door openings are cut. bb holds the pieces after embedded-wall spans are
                        // cut, and bb alone feeds the connector count.
                        List<granitzy> ListNGW = new List<granitzy>();
                        List<Curve> bb = new List<Curve>();
                        List<Curve> aa = new List<Curve>();
                        // Each inner list is one closed loop: the outer boundary, plus one more
                        // loop for each island such as a freestanding column.
                        IList<IList<BoundarySegment>> boundarys = room.GetBoundarySegments(new SpatialElementBoundaryOptions());    //Получаем границы помещения
                        for (int i = 0; i < boundarys.Count; i++)
                        {
                            List<BoundarySegment> lbs = boundarys[i].ToList();
                            // A two-segment loop only adds to len. It adds no corners and no runs,
                            // so it takes no part in door cutting or connector counting.
                            if (lbs.Count == 2)  //  Если в помещении всего два сегмента - обрабатываем их без лишних заморочек.
                            {
                                len = len + lbs[0].GetCurve().Length + lbs[1].GetCurve().Length;
                            }
                            else
                            {
                                //Обрабатываем сложную геометрию помещений
                                lbs = StartFromCorner(lbs);

                                // Removal leaves gaps where separators or non-Basic walls were.
                                // The endpoint check below counts no corner across such a gap,
                                // though the run still ends there.
                                lbs = RemoveSeparators(lbs, plintusMainSettings.Doc);                                                   // Удлаляем линии отделки

                                //EXPERIMENTAL
                                int Count = 0;
                                // StartPoint marks where the current run began and EndPointLast
                                // where it ended. qwe is true while the next segment opens a new
                                // run, so StartPoint is only taken from the first segment of each
                                // run.
                                XYZ StartPoint = XYZ.Zero;
                                XYZ EndPointLast = XYZ.Zero;
                                bool qwe = true;
                                for (int p = 0; p < lbs.Count; p++) //Анализируем каждый сегмент в цикле. Находим внешние углы. Находим точки начала и конца непрерывных участков.
                                {
                                    XYZ x1 = XYZ.Zero;
                                    XYZ x2 = XYZ.Zero;
                                    if (qwe) StartPoint = lbs[p].GetCurve().GetEndPoint(0);
                                    int BeforeSegmenId = p;
                                    int NextSegmentId = p + 1;
                                    // The last segment is compared with the first, closing the
                                    // loop. Because the list starts just after a corner, this last
                                    // comparison normally ends the final run.
                                    if (p == lbs.Count - 1) NextSegmentId = 0;
                                    len = len + lbs[p].GetCurve().Length;
                                    XYZ p1Segment1 = lbs[BeforeSegmenId].GetCurve().GetEndPoint(0);
                                    XYZ p2Segment1 = lbs[BeforeSegmenId].GetCurve().GetEndPoint(1);
                                    XYZ p1Segment2 = lbs[NextSegmentId].GetCurve().GetEndPoint(0);
                                    XYZ p2Segment2 = lbs[NextSegmentId].GetCurve().GetEndPoint(1);
                                    // Same direction test as in StartFromCorner: an angle of π
                                    // between these vectors means the next segment continues
                                    // straight on.
                                    x1 = p1Segment1 - p2Segment1;
                                    x2 = p2Segment2 - p1Segment2;
                                    //Если наш сегмент коллинеарнен со следующим - пропускаем.
                                    if (Math.Round(x1.AngleTo(x2), 3) == Math.Round(Math.PI, 3))
                                    {
                                        // A collinear next segment keeps the run open: StartPoint
                                        // is not moved and nothing is recorded yet.
                                        qwe = false;
                                    }
                                    else
                                    {
                                        //Следующий сегмент не коллинеарен с нашим, значит происходит завершение непрерывного участка.
                                        if (p2Segment1.IsAlmostEqualTo(p1Segment2, plintusMainSettings.UIApp.Application.ShortCurveTolerance))
                                        {
                                            // Если лишь один сегмент непрерывного участка НЕ коллинеарен со своим соседом, значит это участок - переход, а не выступ. Нам такие не нужны. Находим только выступы.
                                            try
                                            {
                                                // A corner is counted only when the segments touch
                                                // within ShortCurveTolerance. The chord from this
                                                // segment's start to the next segment's end cuts
                                                // across the corner. It is trimmed to its middle 80%
                                                // so its ends stay off the boundary, then tested
                                                // against the room solid. Inside an ordinary room
                                                // corner the chord crosses the room and hits the
                                                // solid, giving an inner corner. Around a projection
                                                // into the room it runs outside, misses the solid
                                                // and gives an outer corner.
                                                Line la = Line.CreateBound(p1Segment1, p2Segment2);
                                                Curve curve = Line.CreateBound(la.Evaluate(0.1, true), la.Evaluate(0.9, true));
                                                SolidCurveIntersection Pereboi = RoomSolid.IntersectWithCurve(curve, new SolidCurveIntersectionOptions());
                                                if (Pereboi.SegmentCount == 0)
                                                {
                                                    Extcorn++;
                                                }
                                                else
                                                {
                                                    Intcorn++;
                                                }
                                            }
                                            catch (Exception ex)
                                            {
                                                // A failure here, for example a chord too short for
                                                // Line.CreateBound, loses only this corner's count;
                                                // the run is still recorded below.
                                                AplText += room.Name + " возникли ошибки: (1) " + ex.Message + Environment.NewLine;
                                            }
                                        }
                                        // The run ends at this segment; qwe true makes the next
                                        // segment start a new run.
                                        qwe = true;
                                        EndPointLast = lbs[BeforeSegmenId].GetCurve().GetEndPoint(1);
                                        Count++;
                                        // For straight runs, the collinear segments merge into one
                                        // line from StartPoint to EndPointLast, so a wall split at
                                        // junctions yields a single run. A curved segment is
                                        // stored as its own curve.
                                        if (lbs[BeforeSegmenId].GetCurve() is Line)
                                        {
                                            ListNGW.Add(new granitzy() { count = Count, curv = Line.CreateBound(StartPoint, EndPointLast), x1 = StartPoint, x2 = EndPointLast });
                                        }
                                        else
                                        {
                                            ListNGW.Add(new granitzy() { count = Count, curv = lbs[BeforeSegmenId].GetCurve(), x1 = StartPoint, x2 = EndPointLast });
                                        }
                                    }
                                }
                            }
                        }
                        // Kusochki starts with the run's two end parameters. Each door crossing
                        // adds two more, and once sorted they are the run's split points.
                        foreach (var granitza in ListNGW)
                        {
                            bool flagG = true;
                            List<double> Kusochki = new List<double>(){granitza.curv.GetEndParameter(0),
                                                                granitza.curv.GetEndParameter(1) };
                            foreach (DoorRoomRelation rel in doorRoomRelations)
                            {
                                if (rel.RoomId != room.Id)
                                    continue;
                                // Only this room's doors are used; the door's location point gives
                                // its position and elevation.
                                var PtDoor = ((plintusMainSettings.Doc.GetElement(rel.DoorId).Location as LocationPoint).Point);
                                if (PtDoor.Z > roomZ)
                                {
                                    continue;
                                }
                                // The host wall's location curve is reduced to a straight line
                                // between its endpoints, used only for its direction.
                                Curve doorwallCurve = (((plintusMainSettings.Doc.GetElement(rel.DoorId) as FamilyInstance).Host as Wall).Location as LocationCurve).Curve;
                                Line doorLine = Line.CreateBound(doorwallCurve.GetEndPoint(0), doorwallCurve.GetEndPoint(1));
                                XYZ sxema1 = doorwallCurve.Project(PtDoor).XYZPoint;
                                // The wall direction crossed with Z is the horizontal normal. A 4
                                // ft line (2 ft each way) along it through the door's projected
                                // point reaches runs on either face of walls up to 4 ft thick.
                                XYZ sxema = doorLine.Direction.Normalize().CrossProduct(XYZ.BasisZ);
                                XYZ FirsPoint = sxema1 + sxema.Multiply(2);
                                XYZ SecondPoint = sxema1 + sxema.Negate().Multiply(2);
                                Line doorlineedge = Line.CreateBound(SecondPoint, FirsPoint);
                                // Half the door width is taken to each side of the crossing point.
                                var doorWidth = rel.DoorLenght / 2.0;
                                // Only runs the helper reports as Overlap with the perpendicular
                                // are cut. If no crossing point can be read, the door is skipped
                                // for this run.
                                if (RevitCurveIntersection.Intersect(granitza.curv, doorlineedge) == SetComparisonResult.Overlap)
                                {
                                    try
                                    {
                                        if (!RevitCurveIntersection.TryGetFirstPoint(granitza.curv, doorlineedge, out XYZ targ1))
                                            continue;
                                        // Example: a 10 ft straight run is crossed 4 ft from its
                                        // start by a 3 ft door, so doorWidth is 1.5. copy is 4 ft
                                        // long, param1 is 0.375, and argResult lands at 0.625 of
                                        // copy, 2.5 ft along. copy2 is 6 ft long, par is 0.25, and
                                        // result lands 5.5 ft along. len drops by 3.
                                        double targParam = granitza.curv.Project(targ1).Parameter;
                                        Curve copy = granitza.curv.Clone();
                                        copy.MakeBound(granitza.curv.GetEndParameter(0), targParam);
                                        var param1 = doorWidth / copy.Length;
                                        var argResult = granitza.curv.GetEndPoint(0);
                                        try
                                        {
                                            // If evaluating fails, the run's start point stays as
                                            // this end of the opening.
                                            argResult = copy.Evaluate(1 - param1, true);
                                        }
                                        catch { }
                                        Curve copy2 = granitza.curv.Clone();
                                        copy2.MakeBound(targParam, granitza.curv.GetEndParameter(1));
                                        var par = doorWidth / copy2.Length;
                                        XYZ result = granitza.curv.GetEndPoint(1);
                                        try
                                        {
                                            // If evaluating fails, the run's end point stays as
                                            // this end of the opening.
                                            result = copy2.Evaluate(par, true);
                                        }
                                        catch { }
                                        // segment5 spans the opening. Its length leaves len, and
                                        // it adds two end caps, one on each side of the door.
                                        Curve segment5 = Line.CreateBound(argResult, result);
                                        len = len - segment5.Length;
                                        Zagl = Zagl + 2;
                                        // Both opening ends are projected back onto the run to get
                                        // parameters; flagG false marks the run for splitting.
                                        Kusochki.Add(granitza.curv.Project(segment5.GetEndPoint(1)).Parameter);
                                        Kusochki.Add(granitza.curv.Project(segment5.GetEndPoint(0)).Parameter);
                                        flagG = false;
                                    }
                                    catch (Exception ex)
                                    {
                                        AplText += room.Name + " возникли ошибки:  (3) " + ex.Message + Environment.NewLine;
                                    }
                                }
                            }
                            if (!flagG)
                            {
                                // After sorting, each consecutive pair of parameters bounds a
                                // piece cut from a clone of the run. Pairs closer than
                                // ShortCurveTolerance are dropped, and a failing MakeBound is
                                // logged and loses only that piece.
                                Kusochki.Sort();
                                for (int n21 = 1; n21 < Kusochki.Count; n21++)
                                {
                                    try
                                    {
                                        Curve ocur = granitza.curv.Clone();
                                        if (Kusochki[n21] - Kusochki[n21 - 1] > plintusMainSettings.UIApp.Application.ShortCurveTolerance)
                                        {
                                            ocur.MakeBound(Kusochki[n21 - 1], Kusochki[n21]);
                                            aa.Add(ocur);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        AplText += room.Name + " возникли ошибки:  (4) " + ex.Message + Environment.NewLine;
                                    }
                                }
                            }
                            // A run with no door crossing goes into aa whole.
                            if (flagG)
                                aa.Add(granitza.curv);
                        }
                        // GetFacadeLineFromRoom is evaluated once for this check and again for
                        // every piece in aa. When it returns nothing, bb becomes the same list as
                        // aa.
                        if (GetFacadeLineFromRoom(plintusMainSettings.Doc, room).Any())
                        {
                            foreach (var granitza in aa)
                            {
                                bool flagG = true;
                                List<double> Kusochki = new List<double>(){granitza.GetEndParameter(0),
                                    granitza.GetEndParameter(1) };
                                foreach (Line item in GetFacadeLineFromRoom(plintusMainSettings.Doc, room))
                                {
                                    // The body runs for each facade line the helper reports as
                                    // Disjoint from the piece. The line's full length leaves len,
                                    // two caps are added, and its projected endpoints become split
                                    // parameters, handled as for doors.
                                    if (RevitCurveIntersection.Intersect(granitza, item) != SetComparisonResult.Disjoint)
                                        continue;
                                    try
                                    {
                                        len = len - item.Length;
                                        facadeIntersectCount += 1;
                                        Zagl = Zagl + 2;
                                        Kusochki.Add(granitza.Project(item.GetEndPoint(1)).Parameter);
                                        Kusochki.Add(granitza.Project(item.GetEndPoint(0)).Parameter);
                                        flagG = false;
                                    }
                                    catch (Exception ex)
                                    {
                                        AplText += room.Name + " возникли ошибки:  (3) " + ex.Message + Environment.NewLine;
                                    }
                                }
                                if (!flagG)
                                {
                                    Kusochki.Sort();
                                    for (int n21 = 1; n21 < Kusochki.Count; n21++)
                                    {
                                        try
                                        {
                                            Curve ocur = granitza.Clone();
                                            if (Kusochki[n21] - Kusochki[n21 - 1] > plintusMainSettings.UIApp.Application.ShortCurveTolerance)
                                            {
                                                ocur.MakeBound(Kusochki[n21 - 1], Kusochki[n21]);
                                                bb.Add(ocur);
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            AplText += room.Name + " возникли ошибки:  (4) " + ex.Message + Environment.NewLine;
                                        }
                                    }
                                }
                                if (flagG)
                                    bb.Add(granitza);
                            }
                        }
                        else
                            bb = aa;
                        double PlintusLenght = 0.0;    // длина плитуса для расчета соединителей
                        bool do1 = false; // Флаг, появивщийся в связи с изменением логики работы плагина.    Теперь плинтус можно назначить какой - то отделке, но при этом у нее снять галку чтобы в ней не считать.

                        // The first MainList entry that matches the room sets do1 and the board
                        // length. The entry named "Отделка не назначена" matches rooms whose base
                        // finish is null or a single space; any other entry matches an identical
                        // finish text. With no match, do1 stays false and PlintusLenght stays 0.
                        for (int i = 0; i < plintusMainSettings.MainList.Count; i++)
                        {
                            if (((room.LookupParameter(Settings.Default.base_finish)?.AsString() == " " || room.LookupParameter(Settings.Default.base_finish)?.AsString() == null)
                                & plintusMainSettings.MainList[i].Otdelka == "Отделка не назначена"))       //Если отделка отсутсвует и ее НЕ назначили - используем базовые настройки.
                            {
                                do1 = plintusMainSettings.MainList[i].CalculateSoed;
                                // 3.2808398950131 is the number of feet in a metre, so Dlina
                                // becomes the board length in Revit's internal feet; a 2.5 m board
                                // gives about 8.2 ft.
                                PlintusLenght = plintusMainSettings.MainList[i].Dlina * 3.2808398950131;
                                break;
                            }
                            else
                            {
                                if (room.LookupParameter(Settings.Default.base_finish)?.AsString() == plintusMainSettings.MainList[i].Otdelka)   //Если отделка совпадает с той что в списке в окне плагина
                                {
                                    do1 = plintusMainSettings.MainList[i].CalculateSoed;     //расчитывать ли длину плинтуса в соответсвии с настройкой, выбранной в окне плагина, 
                                    PlintusLenght = plintusMainSettings.MainList[i].Dlina * 3.2808398950131;       //а в случае их отсрусвия, смотреть следующие отделки, и если для них также данные па-                        
                                    break;                                                                              //раметры( длина и соединители) не заданы, переходить к расчету по базовои отделке помещения 
                                }
                            }
                        }
                        if (do1 == true)        //Если длина и соединители заданы
                        {
                            foreach (var unenelitedCurve in bb)
                            {
                                // One connector joins each pair of boards in a piece: a piece
                                // needing n boards takes n - 1. With 8.2 ft boards, a 20 ft piece
                                // takes 3 boards and 2 connectors, a 16.4 ft piece 2 boards and 1,
                                // and a 7 ft piece none.
                                double countPlintus = unenelitedCurve.Length / PlintusLenght;
                                // Rounding to six decimals before Ceiling stops floating error
                                // from adding a board: a ratio such as 2.0000000000000004 would
                                // otherwise ceil to 3. A positive ratio under 1 ceils to 1 and
                                // adds no connector.
                                if (countPlintus > 0)
                                    Soed = Soed + Convert.ToInt32(Math.Ceiling(Math.Round(countPlintus, 6)) - 1); // количество соединителей для одного непрерывного участка
                            }
                            // вывод параметров
                            room.LookupParameter("Th_Количество внешних углов").Set(Extcorn);
                            room.LookupParameter("Th_Количество внутренних углов").Set(Intcorn);
                            room.LookupParameter("Th_Количество соединителей").Set(Soed);
                            room.LookupParameter("Th_Количество заглушек").Set(Zagl);
                            // len is written as a length in internal feet; Revit shows it in the
                            // project's display units.
                            room.LookupParameter("Th_Длина плинтуса").Set(len);
                        }
                        else
                        {
                            //вывод параметров
                            room.LookupParameter("Th_Количество внешних углов").Set(0);
                            room.LookupParameter("Th_Количество внутренних углов").Set(0);
                            room.LookupParameter("Th_Количество соединителей").Set(0);
                            room.LookupParameter("Th_Количество заглушек").Set(0);
                            // When connectors are off or no settings entry matched, only the
                            // length is kept and the corner, connector and cap counts are written
                            // as zero.
                            room.LookupParameter("Th_Длина плинтуса").Set(len);
                        }
                    }
                }
                t.Commit();
            }
            // The elapsed time covers the whole run, transaction included. AplText collects every
            // logged per-room failure and is handed to ShowResult with the summary.
            string resultText = "Расчет длины плинтуса завершен!" + Environment.NewLine + "Затрачено времени " + Convert.ToString(sw.Elapsed.TotalSeconds) + " сек.";
            new ShowResult().Show(resultText, AplText);
        }
        /// <summary>
        /// Does nothing without a progress model, so Start can run without any UI attached.
        /// </summary>
        private static void UpdateProgress(OperationProgressViewModel progress, int value, int max, string stage, string status)
        {
            if (progress == null)
                return;

            progress.IsIndeterminate = false;
            // ProgressMax is at least 1 and Progress never exceeds it, so an empty room list still
            // gives a valid 0 / 1 display.
            progress.ProgressMax = Math.Max(max, 1);
            progress.Progress = Math.Min(value, progress.ProgressMax);
            progress.StageText = stage;
            progress.StatusText = status;
            progress.ProgressText = progress.Progress + " / " + progress.ProgressMax;
            // Invoking an empty action at Render priority makes the current dispatcher first
            // process queued work at that priority or higher. This lets the progress controls
            // repaint while the calculation holds the thread.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));
        }
        /// <summary>
        /// Returns straight spans along the room boundary covered by walls embedded in the bounding
        /// walls and standing at the room's floor level. Start removes these spans from the
        /// baseboard runs.
        /// </summary>
        public List<Line> GetFacadeLineFromRoom(Document doc, Room room)
        {
            List<Line> aql = new List<Line>();
            foreach (IList<BoundarySegment> boundarys in room.GetBoundarySegments(new SpatialElementBoundaryOptions()))    //Получаем границы помещения
            {
                for (int i = 0; i < boundarys.Count; i++)
                {
                    // Получаем кривую сегмента
                    BoundarySegment b = boundarys[i];
                    if ((doc.GetElement(b.ElementId) as Wall) == null)
                        continue;
                    Wall wall1 = doc.GetElement(b.ElementId) as Wall;
                    // With only the embedded-walls flag set, FindInserts returns walls embedded in
                    // this boundary wall, leaving out openings, shadows and shared inserts.
                    List<ElementId> Keys = (List<ElementId>)(wall1.FindInserts(false, false, true, false));
                    if (Keys.Count == 0)
                        continue;
                    Line ol = (b.GetCurve() as Line);
                    foreach (var item in Keys)
                    {
                        Line nl = null;
                        if (((doc.GetElement(item) as Wall) == null)) continue;
                        Wall OfWall = (doc.GetElement(item) as Wall);
                        // Only inserts whose bounding box reaches from at or below the room's
                        // bottom to at or above it are used.
                        if (!(OfWall.get_BoundingBox(null).Min.Z <= room.get_BoundingBox(null).Min.Z &
                            OfWall.get_BoundingBox(null).Max.Z >= room.get_BoundingBox(null).Min.Z))
                        {
                            continue;
                        }
                        Curve WindowCurve = (OfWall.Location as LocationCurve).Curve;
                        // Both the boundary segment and the insert's location must be straight
                        // lines; curved cases are skipped.
                        if ((ol == null) || ((WindowCurve as Line) == null))
                            continue;
                        // The insert's endpoints are projected onto the segment's infinite line,
                        // so er_line lies on the boundary rather than on the insert's own axis.
                        Line en = ol.Clone() as Line;
                        en.MakeUnbound();
                        XYZ project3 = en.Project(WindowCurve.GetEndPoint(0)).XYZPoint;
                        XYZ project4= en.Project(WindowCurve.GetEndPoint(1)).XYZPoint;
                        Line er_line = Line.CreateBound(project3, project4);
                        // Spans are only added when the helper reports Disjoint for the segment
                        // and er_line.
                        if (RevitCurveIntersection.Intersect(ol, er_line) == SetComparisonResult.Disjoint)
                        {
                            // Exact zero-distance tests pick the span. It is the whole segment if
                            // it lies inside er_line, or er_line if it lies inside the segment.
                            // Otherwise it is the line from the segment end on er_line to the
                            // er_line end on the segment, with er_line kept if that line cannot be
                            // built.
                            if (er_line.Distance(ol.GetEndPoint(0)) == 0 & er_line.Distance(ol.GetEndPoint(1))==0)
                                nl = ol;
                            else if (ol.Distance(er_line.GetEndPoint(0))==0 & ol.Distance(er_line.GetEndPoint(1))==0)
                                nl = er_line;
                            else {
                                XYZ pp1 = ol.GetEndPoint(0);
                                if (er_line.Distance(pp1) != 0)
                                    pp1 = ol.GetEndPoint(1);
                                XYZ pp2 = er_line.GetEndPoint(0);
                                if (ol.Distance(pp2) != 0)
                                    pp2 = er_line.GetEndPoint(1);
                                try
                                {
                                    nl = Line.CreateBound(pp1, pp2);
                                }
                                catch
                                {
                                    nl = er_line;
                                }
                            }
                            aql.Add(nl);
                        }
                    }
                }
            }
            // The same span can appear more than once when one insert is found through several
            // boundary segments.
            return aql;
        }
        /// <summary>
        /// Создает спецификацию плинтусов на основе выбранных помещений и настроек главного класса.
        /// </summary>
        /// <param name="plintusMainSettings">
        /// Объект <see cref="PlintusMainSettings"/>, содержащий настройки плагина (например, список выбранных помещений, документ и UI-контекст).
        /// </param>
        public void CreateSchedulePlintus(PlintusMainSettings plintusMainSettings)
        {
            Document doc = plintusMainSettings.Doc;
            UIDocument uidoc = plintusMainSettings.UIDoc;
            Transaction t = new Transaction(doc, "Создание спецификации плинтусов");
            t.Start();
            // Schedules the Rooms category; the third argument is the area scheme, which rooms do
            // not use.
            ViewSchedule vs = ViewSchedule.CreateSchedule(doc,new ElementId(BuiltInCategory.OST_Rooms),ElementId.InvalidElementId);
            // View names must be unique in a document, so a random number in the name keeps
            // repeated runs from clashing with earlier schedules.
            Random rvalue = new Random();
            int n = rvalue.Next();
            vs.Name = "Th_" + n.ToString() + " Cпецификация плинтусов";
            // Nine slots give the column order; the level field takes the last slot and is hidden.
            ScheduleFieldId[] order = new ScheduleFieldId[9];
            // Every schedulable field is checked against all nine tests. Built-in room fields
            // match by parameter id and the Th_ results by name, so a Th_ column appears only if
            // that parameter exists on rooms.
            foreach(SchedulableField eee in vs.Definition.GetSchedulableFields())
            {
                ScheduleField newField;
                if (eee.ParameterId == new ElementId(BuiltInParameter.ROOM_NUMBER) )
                {
                    newField = vs.Definition.AddField(eee);
                    newField.ColumnHeading = "№ пом.";
                    newField.GridColumnWidth = Utils.ConvertMMToPounds(15);
                    order[0] = newField.FieldId;
                }
                if (eee.ParameterId == new ElementId(BuiltInParameter.ROOM_NAME))
                {
                    newField = vs.Definition.AddField(eee);
                    newField.ColumnHeading = "Наименование помещения";
                    newField.GridColumnWidth = Utils.ConvertMMToPounds(80);
                    order[1] = newField.FieldId;
                }
                if (eee.ParameterId == new ElementId(BuiltInParameter.ROOM_FINISH_BASE))
                {
                    newField = vs.Definition.AddField(eee);
                    newField.ColumnHeading = "Отделка плинтуса";
                    newField.GridColumnWidth = Utils.ConvertMMToPounds(60);
                    order[2] = newField.FieldId;
                }
                if (eee.GetName(doc) == "Th_Длина плинтуса")
                {
                    newField = vs.Definition.AddField(eee);
                    newField.ColumnHeading = "Длина плинтуса";
                    newField.GridColumnWidth = Utils.ConvertMMToPounds(25);
                    order[3] = newField.FieldId;
                }
                if (eee.GetName(doc) == "Th_Количество внутренних углов")
                {
                    newField = vs.Definition.AddField(eee);
                    newField.ColumnHeading = "Кол-во внутренних углов";
                    newField.GridColumnWidth = Utils.ConvertMMToPounds(25);
                    order[4] = newField.FieldId;
                }
                if (eee.GetName(doc) == "Th_Количество внешних углов")
                {
                    newField = vs.Definition.AddField(eee);
                    newField.ColumnHeading = "Кол-во внешних углов";
                    newField.GridColumnWidth = Utils.ConvertMMToPounds(25);
                    order[5] = newField.FieldId;
                }
                if (eee.GetName(doc) == "Th_Количество соединителей")
                {
                    newField = vs.Definition.AddField(eee);
                    newField.ColumnHeading = "Кол-во соединителей";
                    newField.GridColumnWidth = Utils.ConvertMMToPounds(25);
                    order[6] = newField.FieldId;
                }
                if (eee.GetName(doc) == "Th_Количество заглушек")
                {
                    newField = vs.Definition.AddField(eee);
                    newField.ColumnHeading = "Кол-во заглушек";
                    newField.GridColumnWidth = Utils.ConvertMMToPounds(25);
                    order[7] = newField.FieldId;
                }
                // The hidden level field sorts and groups the rows, with a header row for each
                // level.
                if (eee.ParameterId == new ElementId(BuiltInParameter.ROOM_LEVEL_ID))
                {
                    newField = vs.Definition.AddField(eee);
                    newField.IsHidden = true;
                    ScheduleSortGroupField sortID = new ScheduleSortGroupField(newField.FieldId);
                    sortID.ShowHeader = true;
                    vs.Definition.AddSortGroupField(sortID);
                    order[8] = newField.FieldId;
                }
            }
            // A field that was never found leaves a default id in its slot, and SetFieldOrder can
            // then reject the list. The exception is swallowed and columns keep the order they
            // were added in.
            IList < ScheduleFieldId> list = order;
            try
            {
                vs.Definition.SetFieldOrder(list);
            }
            catch { }
            t.Commit();
            // The new schedule is opened only after Commit, once the transaction is closed.
            uidoc.ActiveView = vs;
        }
    }
}
