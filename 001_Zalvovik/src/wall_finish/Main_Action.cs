/*
 * Creates finish walls along room boundaries in a Revit document and fills room-membership text
 * parameters on walls. FillWallParameters works in its own transaction: it walks each room's
 * boundary segments and writes room data to bounding walls whose type id is in the allowed set.
 * Create collects room ids and then, in one transaction, works through each boundary loop of each
 * room. It turns the loop into a list of gran pieces, offsets them and passes them through
 * Wall_Actions optimization passes. For each piece it creates a wall per matching Soot mapping,
 * then joins it to its host or disallows the host's end join. After regeneration, Create adds
 * alignment constraints for the recorded pairs. UpdateProgress reports per-room progress, and
 * GetHorizontalTangent supplies the direction used to shift each new wall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using Core.Progress;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using static wall_finish.Wall_Clases;
using System.Diagnostics;
using Autodesk.Revit.DB.Architecture;

namespace wall_finish
{
    /// <summary>
    /// Holds no fields, so all state such as counters, error text and the join map lives in locals
    /// of each call.
    /// </summary>
    public class Main_Action
    {
        /// <summary>
        /// Заполняем параметры существующих стен
        /// </summary>
        public string FillWallParameters(Autodesk.Revit.DB.Document doc, IEnumerable<Autodesk.Revit.DB.Architecture.Room> collector_variant, ISet<ElementId>? allowedWallTypeIds)     
        {
            // The composition update runs inside this same transaction, so its changes are
            // committed together with the parameter writes at the Commit below.
            Autodesk.Revit.DB.Transaction t = new Autodesk.Revit.DB.Transaction(doc, "Заполнение параметров Th существующих стен");
            t.Start();
            WallCompositionService.UpdateInternalFinishWallTypeCompositions(doc);
            string error = "";
            int count = 0;
            foreach (Autodesk.Revit.DB.Architecture.Room room in collector_variant)
            {
                // Null rooms add a message to the result; unplaced rooms (no Location) and rooms
                // with exactly zero area are skipped silently.
                if (room == null)
                {
                    error = error + "Возникла проблема с отделкой одного из выбранных помещений." + Environment.NewLine;
                    continue;
                }
                if (room.Location is null)
                    continue;
                if (room.Area.Equals(0d))
                    continue;
                // Each inner list is one closed boundary loop, so a room with an opening yields
                // its outer loop plus one loop per hole.
                var boundary = room.GetBoundarySegments(new SpatialElementBoundaryOptions());//Получаем граничные сегменты помещения
                foreach (IList<Autodesk.Revit.DB.BoundarySegment> segments in boundary)
                {
                    for (int i = 0; i < segments.Count; i++)
                    {
                        Autodesk.Revit.DB.BoundarySegment seg = segments[i];
                        // GetElement returns null for segments without a host element, and `is` is
                        // false for null, so such segments are skipped along with non-wall hosts.
                        if (!(doc.GetElement(seg.ElementId) is Autodesk.Revit.DB.Wall)) //Проверяем является граница стеной
                            continue;
                        Autodesk.Revit.DB.Wall wall_fin = doc.GetElement(seg.ElementId) as Autodesk.Revit.DB.Wall;
                        // A null allowed set lets no wall through, giving a count of 0. A wall
                        // that bounds two rooms is written once per room, so the room processed
                        // last wins and count counts writes, not distinct walls.
                        if (wall_fin.WallType == null || allowedWallTypeIds == null || !allowedWallTypeIds.Contains(wall_fin.WallType.Id))
                            continue;
                        // LookupParameter gives null when the wall lacks the parameter; the
                        // resulting exception is swallowed, count is not incremented, and
                        // parameters already set on that wall stay set.
                        try
                        {
                            wall_fin.LookupParameter("Th_Номер помещения стены").Set(room.Number);
                            wall_fin.LookupParameter("Th_Наименование помещения стены").Set(room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString());
                            wall_fin.LookupParameter("Th_Уровень размещения стены").Set(room.Level.Name);
                            // Combined label is number, dot, space, name: number "101" with name
                            // "Hall" gives "101. Hall".
                            wall_fin.LookupParameter("Th_Помещение").Set(room.Number + ". " + room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString());
                            count++;
                        }
                        catch { }
                    }
                }
            }
            t.Commit();
            // Any room error lines are appended after the processed-wall count.
            if (error.Length > 0)
            {
                return "Параметры принадлежности стен к помещениям заполнены. Обработано стен: " + count + ".\n" + error;
            }
            else
            {
                return "Параметры принадлежности стен к помещениям заполнены. Обработано стен: " + count + ".";
            }
        }

        /// <summary>
        /// wall_h is the wall height unless variant is 1 (room height parameter) or 2 (distance up
        /// to the floor above). smeschenie is passed to Wall.Create as the base offset, and sft
        /// holds the type mappings that decide which hosts get which finish type.
        /// </summary>
        public void Create(IEnumerable<Autodesk.Revit.DB.Architecture.Room> collector_variant, List<Soot> sft, UIApplication rvtUiApp, double wall_h, double smeschenie, int variant, OperationProgressViewModel? progress = null)
        {
            var doc = rvtUiApp.ActiveUIDocument.Document;
            Wall_Actions wa = new Wall_Actions();
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            // Mapping names are split on this separator and part [1] is compared with the host
            // element's Name; for example "Family:   Type A" yields "Type A".
            string[] seporator = { ":   " };
            string errors = "";
            int num = 0;
            int error_num = 0;
            // Maps each new finish wall id to the host wall id it was built on; filled only for
            // joined (not disallow) wall hosts and used for alignments after regeneration.
            Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.ElementId> joins = new Dictionary<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.ElementId>();
            List<Autodesk.Revit.DB.ElementId> room_ids = new List<Autodesk.Revit.DB.ElementId>();
            // Rooms are stored by id and re-fetched inside the transaction; an item whose Id
            // access throws is skipped.
            foreach (var room in collector_variant)
                try { room_ids.Add(room.Id); } catch { }
            // Math.Max keeps the progress maximum at least 1 even when no rooms were passed.
            UpdateProgress(progress, 0, Math.Max(room_ids.Count, 1), "Создание", "Подготовка помещений");

            string room_err = "";
            //Стартует транзакция
            using (Autodesk.Revit.DB.Transaction translation = new Autodesk.Revit.DB.Transaction(doc, "Создание стен - отделочных слоев"))
            {
                translation.Start();
                WallCompositionService.UpdateMappedWallTypeCompositions(doc, sft);
                // Captured once; every alignment below is created in this view.
                View active_view = doc.ActiveView;
                foreach (var room_id in room_ids)
                {
                    Autodesk.Revit.DB.Architecture.Room room = doc.GetElement(room_id) as Autodesk.Revit.DB.Architecture.Room;
                    if (room == null)
                    {
                        room_err += "Возникла проблемы с отделкой помещения Id " + room_id + Environment.NewLine;
                        continue;
                    }
                    if (room.Location is null)
                        continue;
                    if (room.Area.Equals(0d))
                        continue;
                    // Rooms whose phase, as a display string, differs from the configured phase
                    // name are skipped without a message.
                    if (room.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename) continue;
                    //Свойства и параметры помещения
                    SpatialElement room_s = room;//преобразование в SpatialElement
                    Autodesk.Revit.DB.ElementId lvlid = room_s.Level.Id;//id этажа
                    // The room solid computed here is passed to OptimizedGransNew for every loop
                    // of this room.
                    SpatialElementGeometryCalculator calculator = new SpatialElementGeometryCalculator(doc);
                    SpatialElementGeometryResults results = calculator.CalculateSpatialElementGeometry(room);//геометрия помещения
                    Solid solid = results.GetGeometry();
                    var boundary = room_s.GetBoundarySegments(new SpatialElementBoundaryOptions());//Получаем граничные сегменты помещения
                    //Получение граней, площади и центров
                    foreach (IList<Autodesk.Revit.DB.BoundarySegment> list in boundary)
                    {
                        // A fresh list per boundary loop keeps optimization passes from mixing
                        // pieces of different loops.
                        List<gran> g = new List<gran>();//Создаем объект стены
                        for (int i = 0; i < list.Count; i++)
                        {
                            Autodesk.Revit.DB.BoundarySegment seg = list[i];
                            // An id of -1 means the segment has no bounding element, so the piece
                            // is attributed to a neighbouring segment's element, taken cyclically.
                            // With 4 segments, i = 0 uses 3 and 1, and i = 3 uses 2 and 0.
                            if (seg.ElementId.ToString() == "-1")
                            {
                                Autodesk.Revit.DB.ElementId element_id_dn;
                                Autodesk.Revit.DB.ElementId element_id_up;
                                if (i != 0 & i != list.Count - 1)
                                {
                                    element_id_dn = list[i - 1].ElementId;
                                    element_id_up = list[i + 1].ElementId;
                                }
                                else if (i == list.Count - 1)
                                {
                                    element_id_dn = list[i - 1].ElementId;
                                    element_id_up = list[0].ElementId;
                                }
                                else
                                {
                                    element_id_dn = list[list.Count - 1].ElementId;
                                    element_id_up = list[1].ElementId;
                                }
                                // A probe line is built from the segment's midpoint, one unit
                                // horizontally perpendicular to it. For a segment along +X,
                                // (1,0,0) × (0,0,1) = (0,-1,0), so the probe points toward -Y.
                                var line_BS = seg.GetCurve();//Получаем кривую seg1 на которой расположены сегменты границы
                                var line = Autodesk.Revit.DB.Line.CreateBound(line_BS.GetEndPoint(0), line_BS.GetEndPoint(1));//Разбиваем кривую на начало и конец
                                XYZ midpoint = line.Evaluate(0.5, true);//Получение центра стены
                                var direction = line.Direction.Normalize();
                                var dop_line_direction = new XYZ(0, 0, 1);
                                var section_line_direction = direction.CrossProduct(dop_line_direction);
                                var section_point = midpoint + section_line_direction.Multiply(1);
                                var dop_line = Autodesk.Revit.DB.Line.CreateBound(midpoint, section_point);
                                bool interior_wall = false;
                                // If either neighbour id does not resolve to an element, this
                                // segment produces no piece.
                                if (doc.GetElement(element_id_dn) == null || doc.GetElement(element_id_up) == null)
                                    continue;
                                // The previous neighbour's faces are tested only when neither
                                // neighbour is a toposolid; `&` evaluates both sides.
                                if (doc.GetElement(element_id_dn).Category.Id != doc.Settings.Categories[BuiltInCategory.OST_Toposolid].Id & doc.GetElement(element_id_up).Category.Id != doc.Settings.Categories[BuiltInCategory.OST_Toposolid].Id)
                                {
                                    // A face containing the probe line attributes the piece to the
                                    // previous neighbour. Break leaves only the face loop, so each
                                    // solid with such a face adds its own entry. A geometry object
                                    // that is not a Solid throws, and the catch then blocks the
                                    // fallback to the next neighbour.
                                    foreach (GeometryObject geoObj in doc.GetElement(element_id_dn).get_Geometry(new Options()))
                                    {
                                        try
                                        {
                                            foreach (Face face in (geoObj as Solid).Faces)
                                                if (face.Intersect(dop_line) == SetComparisonResult.Subset)
                                                {
                                                    // disallow = true marks pieces built from unbound
                                                    // segments; later they get the host's end join
                                                    // disallowed instead of a geometry join.
                                                    g.Add(new gran() { curve = line_BS, elid = element_id_dn, disallow = true });
                                                    interior_wall = true;
                                                    break;
                                                }
                                        }
                                        catch { interior_wall = true; }
                                    }
                                }
                                // Without a hit, or when a neighbour is a toposolid, the piece
                                // goes to the next neighbour.
                                if (!interior_wall)
                                    g.Add(new gran() { curve = line_BS, elid = element_id_up, disallow = true });
                            }
                            else
                            {
                                // Room separation lines never receive finish; any other host keeps
                                // its own segment curve.
                                if (doc.GetElement(seg.ElementId).Category.Id == doc.Settings.Categories[BuiltInCategory.OST_RoomSeparationLines].Id)
                                    continue;
                                g.Add(new gran() { curve = seg.GetCurve(), elid = seg.ElementId, disallow = false });
                            }
                        }

                        // Each piece whose host name matches a Basic-type mapping has its curve
                        // offset by that finish type's width. If several mappings match, the
                        // offsets accumulate, because t.curve is replaced each time.
                        foreach (var t in g)
                        {
                            foreach (Soot s in sft)
                            {
                                if (doc.GetElement(t.elid).Name == s.gr_tip.Split(seporator, StringSplitOptions.None)[1])
                                {
                                    if (s.wallt.Kind != WallKind.Basic)
                                        continue;
                                    var curve = t.curve.CreateOffset(s.wallt.get_Parameter(BuiltInParameter.WALL_ATTR_WIDTH_PARAM).AsDouble(), new XYZ(0, 0, -10));//Контур стены
                                    t.curve = curve;

                                }
                            }
                        }

                        // Each pass receives the previous pass's result, and the first/second pair
                        // of passes runs twice in this fixed order.
                        g = wa.OptimizedGransNew(g, solid, doc, rvtUiApp, sft);
                        g = wa.firstOptimizedGrans(g, doc, sft);
                        g = wa.secondOptimizedGrans(g, doc, sft);
                        g = wa.firstOptimizedGrans(g, doc, sft);
                        g = wa.secondOptimizedGrans(g, doc, sft);

                        foreach (var t in g)
                        {
                            //Создание отделки
                            foreach (Soot s in sft)
                            {
                                if (doc.GetElement(t.elid).Name == s.gr_tip.Split(seporator, StringSplitOptions.None)[1])
                                {
                                    if (s.wallt.Kind != WallKind.Basic)
                                        continue;
                                    var curve = t.curve;//Контур стены
                                    // variant is compared per wall, so wall_h is recomputed for
                                    // every created wall when it is 1 or 2; any other value keeps
                                    // the passed height for all walls.
                                    if (variant == 1)
                                    {
                                        wall_h = room.get_Parameter(BuiltInParameter.ROOM_HEIGHT).AsDouble();
                                    }
                                    if (variant == 2)
                                    {
                                        // A temporary perspective 3D view is made only to ray-cast
                                        // straight up from 90% of the room height and find the
                                        // nearest floor. With room point Z = 0, height 10 and
                                        // floor bottom at 9.5, the ray starts at Z = 9 and wall_h
                                        // becomes 9.5.
                                        View3D _3Dview = null;
                                        try
                                        {
                                            ElementId elem_m = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).FirstElementId();
                                            foreach (ViewFamilyType v in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
                                            {
                                                if (v.ViewFamily == ViewFamily.ThreeDimensional)
                                                {
                                                    elem_m = v.Id;
                                                    break;
                                                }
                                            }
                                            _3Dview = View3D.CreatePerspective(doc, elem_m);
                                            var room_p = (room.Location as LocationPoint).Point;
                                            var point = new XYZ(room_p.X, room_p.Y, room_p.Z + room.get_Parameter(BuiltInParameter.ROOM_HEIGHT).AsDouble() * 0.9);
                                            ReferenceIntersector referenceIntersector = new ReferenceIntersector(new ElementCategoryFilter(BuiltInCategory.OST_Floors), FindReferenceTarget.All, _3Dview);
                                            ReferenceWithContext referenceWithContext = referenceIntersector.FindNearest(point, XYZ.BasisZ);
                                            var ff = doc.GetElement(referenceWithContext.GetReference().ElementId);
                                            wall_h = ff.get_BoundingBox(_3Dview).Min.Z - room_p.Z;
                                            doc.Delete(_3Dview.Id);
                                        }
                                        catch
                                        {
                                            if (_3Dview != null && _3Dview.IsValidObject)
                                                doc.Delete(_3Dview.Id);
                                            wall_h = room.get_Parameter(BuiltInParameter.ROOM_HEIGHT).AsDouble();
                                        }
                                    }
                                    // Created on the room's level with the mapped type, computed
                                    // height and base offset, neither flipped nor structural.
                                    var wall_new = Autodesk.Revit.DB.Wall.Create(doc, curve, s.wallt.Id, lvlid, wall_h, smeschenie, false, false);
                                    num++;
                                    // The location line is set to the interior finish face, then
                                    // the wall is shifted by half its width along the curve's
                                    // horizontal normal. With tangent (1,0,0) and width 0.05, the
                                    // move is (0,-0.025,0).
                                    wall_new.get_Parameter(BuiltInParameter.WALL_KEY_REF_PARAM).Set((int)WallLocationLine.FinishFaceInterior);//положение стены
                                    XYZ direction = GetHorizontalTangent(curve, 0.5);
                                    var normalawall = direction.CrossProduct(XYZ.BasisZ).Normalize();
                                    var moveVector = new XYZ(0, 0, 0) + normalawall * s.wallt.Width / 2;

                                    ElementTransformUtils.MoveElement(doc, wall_new.Id, moveVector);
                                    // With gr_border off the finish wall is made
                                    // non-room-bounding, so it does not alter room boundaries.
                                    if (!s.gr_border)
                                        wall_new.get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).Set(0);

                                    if (Zalvovik.Settings.Default.calc_room_wall)
                                    {
                                        wall_new.LookupParameter("Th_Номер помещения стены").Set(room.Number);//Номер помещения
                                        wall_new.LookupParameter("Th_Наименование помещения стены").Set(room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString());//Имя
                                        wall_new.LookupParameter("Th_Уровень размещения стены").Set(room.Level.Name);//Уровень
                                        wall_new.LookupParameter("Th_Помещение").Set(room.Number + ". " + room.get_Parameter(BuiltInParameter.ROOM_NAME).AsString());//Имя
                                    }

                                    // Only joined pieces whose host is a wall are queued for
                                    // alignment; hosts of other categories are geometry-joined
                                    // only.
                                    if (doc.GetElement(t.elid).Category.Id == doc.Settings.Categories[BuiltInCategory.OST_Walls].Id & !t.disallow)
                                    {
                                        joins.Add(wall_new.Id, t.elid);
                                    }
                                    // Geometry join failures are ignored and the wall is kept.
                                    if (!t.disallow)
                                    {
                                        try
                                        {
                                            JoinGeometryUtils.JoinGeometry(doc, wall_new, doc.GetElement(t.elid));
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        try
                                        {
                                            // For disallow pieces, the host wall's join is
                                            // disallowed at the end nearer the piece midpoint.
                                            // With ends at 0 and 10 and midpoint at 8, 8 > 2
                                            // selects end 1. A non-wall host throws and is
                                            // ignored.
                                            Autodesk.Revit.DB.Wall wall = (Autodesk.Revit.DB.Wall)doc.GetElement(t.elid);
                                            var e0 = (wall.Location as LocationCurve).Curve.GetEndPoint(0);
                                            var e1 = (wall.Location as LocationCurve).Curve.GetEndPoint(1);
                                            var midpoint1 = t.curve.Evaluate(0.5, true);
                                            if (e0.DistanceTo(midpoint1) > e1.DistanceTo(midpoint1))
                                                WallUtils.DisallowWallJoinAtEnd(wall, 1);
                                            else
                                                WallUtils.DisallowWallJoinAtEnd(wall, 0);
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                    // Progress advances from its current value; rooms skipped by the earlier
                    // continue statements do not advance it, and with no progress object the call
                    // returns at once.
                    UpdateProgress(progress, (progress == null ? 0 : progress.Progress) + 1, Math.Max(room_ids.Count, 1), "Создание", "Обработано помещений: " + (progress == null ? string.Empty : progress.Progress.ToString()));
                }
                // Regeneration gives the new walls current geometry so their side-face references
                // exist for the alignments below.
                doc.Regenerate();
                // Добавление необходимых выравниваний
                foreach (KeyValuePair<Autodesk.Revit.DB.ElementId, Autodesk.Revit.DB.ElementId> pair in joins)
                {
                    try
                    {
                        // The host interior face is aligned to the new wall's exterior face first,
                        // and the host exterior face is tried next. If both fail, the first
                        // attempt's message is recorded.
                        Autodesk.Revit.DB.Reference reference1 = Autodesk.Revit.DB.HostObjectUtils.GetSideFaces(doc.GetElement(pair.Value) as Autodesk.Revit.DB.Wall, ShellLayerType.Interior).FirstOrDefault();
                        Autodesk.Revit.DB.Reference reference2 = Autodesk.Revit.DB.HostObjectUtils.GetSideFaces(doc.GetElement(pair.Value) as Autodesk.Revit.DB.Wall, ShellLayerType.Exterior).FirstOrDefault();
                        Autodesk.Revit.DB.Reference reference3 = Autodesk.Revit.DB.HostObjectUtils.GetSideFaces(doc.GetElement(pair.Key) as Autodesk.Revit.DB.Wall, ShellLayerType.Exterior).FirstOrDefault();

                        try
                        {
                            Autodesk.Revit.DB.Dimension dimension1 = doc.Create.NewAlignment(active_view, reference1, reference3);
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                Autodesk.Revit.DB.Dimension dimension2 = doc.Create.NewAlignment(active_view, reference2, reference3);
                            }
                            catch
                            {
                                errors += "Id: " + pair.Key + " " + ex.Message + " \n";
                                error_num++;
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        errors += "Id: " + pair.Key + " " + ex.Message + " \n";
                        error_num++;
                    }
                }
                // All walls, joins and alignments from every room are committed together.
                translation.Commit();//Завершает транзакцию
            }
            // Room errors come first, then the alignment failure count and details; elapsed time
            // is reported in seconds.
            string errs = "";
            errs += room_err;
            if (error_num > 0)
                errs += "Ошибки при связывании отделочных стен: " + error_num + "\n" + errors;
            new Core.ShowResult().Show("Создано " + num + " отделочных стен." + Environment.NewLine + "Затрачено времени " + Convert.ToString(stopWatch.Elapsed.TotalSeconds) + " сек.", errs);
        }

        /// <summary>
        /// Clamps the maximum to at least 1 and the value to at most the maximum, so the shown text
        /// never reads past full.
        /// </summary>
        private static void UpdateProgress(OperationProgressViewModel? progress, int value, int max, string stage, string status)
        {
            if (progress == null)
                return;
            progress.IsIndeterminate = false;
            progress.ProgressMax = Math.Max(max, 1);
            progress.Progress = Math.Min(value, progress.ProgressMax);
            progress.StageText = stage;
            progress.StatusText = status;
            progress.ProgressText = progress.Progress + " / " + progress.ProgressMax;
            // An empty Invoke at Render priority lets queued work of that priority or higher run
            // first, so the bound progress display can redraw during the long synchronous loop.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() => { }));
        }

        private static XYZ GetHorizontalTangent(Curve curve, double normalizedParameter)
        {
            // ComputeDerivatives with a normalized parameter returns the first derivative in
            // BasisX; its Z part is dropped to keep the direction horizontal.
            Autodesk.Revit.DB.Transform derivatives = curve.ComputeDerivatives(normalizedParameter, true);
            XYZ tangent = new XYZ(derivatives.BasisX.X, derivatives.BasisX.Y, 0);
            // A near-zero horizontal tangent, as on a vertical curve, falls back to the
            // start-to-end chord projected to XY before normalizing.
            if (tangent.GetLength() <= 0.000001)
            {
                XYZ endpointTangent = curve.GetEndPoint(1) - curve.GetEndPoint(0);
                tangent = new XYZ(endpointTangent.X, endpointTangent.Y, 0);
            }
            return tangent.Normalize();
        }

    }
}
