/*
 * Rebuilds the non-structural floor under each selected room so that it follows the room's outline
 * and extends into the door openings of its basic walls. Execute first requires Entitl.Command to
 * succeed and may bump a usage counter, then hands the work to UpdateFloorOutlines. That method
 * finds each room's floor by a downward ray in a temporary 3D view, builds a signature string from
 * the outline, the doors and the floor, and skips rooms whose signature equals the one stored on
 * the room in extensible storage. For the rest, a transaction that is rolled back lowers the
 * door-hosting walls and deletes the doors, so the wall edges that belong to door openings can be
 * told apart; these edges become small prisms united with the room prism. Each room then gets a
 * new floor of the old type and height offset in its own transaction, and its new signature is
 * stored; all steps sit in one transaction group that is assimilated at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.Attributes;
using System.Security.Cryptography;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Diagnostics;
using Core;
using System.Reflection;
using Zalvovik;

namespace refresh
{
    /// <summary>
    /// Manual mode lets the command open its own transactions and transaction group, which the work
    /// below depends on.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        /// <summary>
        /// Returns Failed as soon as the delegated Entitl.Command does not succeed, before any
        /// model access; otherwise the result is whatever UpdateFloorOutlines returns.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;
            Entitl.Command com2 = new Entitl.Command();
            
            if (com2.Execute(commandData, ref message, elements) != Result.Succeeded)
                return Result.Failed;

            // With tnMode on, the refresh counter in TNStatistics is raised by one and saved on
            // every run that passes the check above.
            if (Zalvovik.Settings.Default.tnMode)
            {
                Zalvovik.Core.TNStatistics.Default.refresh += 1;
                Zalvovik.Core.TNStatistics.Default.Save();
            }

            return UpdateFloorOutlines(uiDoc);
        }

        /// <summary>
        /// The command's work once the licence check has passed: the floors of the selected rooms
        /// whose outline, doors or floor changed since the floor was made are built anew.
        /// </summary>
        internal Result UpdateFloorOutlines(UIDocument uiDoc)
        {
            // Returns Failed with a warning when the project has no floors or the selection holds
            // no rooms, and Cancelled when the user stops at the large-floor prompt. Otherwise it
            // returns Succeeded and reports elapsed time plus any room whose floor could not be
            // rebuilt.
            Document doc = uiDoc.Document;

            // Список всех полов
            List<Floor> all_floor = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Floors)
                .OfClass(typeof(Floor)).Cast<Floor>().ToList();
            // An empty floor list ends the command before any transaction is started.
            if (all_floor.Count == 0)
            {
                TaskDialog.Show("Предупреждение!", "В проекте не удалось найти полы. \nНечего обрабатывать.");
                return Result.Failed;
            }
            
            // Список выбранных элементов
            List<Room> rooms = new List<Room>();
            ICollection<ElementId> selectids = uiDoc.Selection.GetElementIds();

            // Only selected elements whose category is Rooms are kept; anything else in the
            // selection is silently ignored.
            foreach (ElementId id in selectids)
            {
                if (doc.GetElement(id).Category.Id == doc.Settings.Categories[BuiltInCategory.OST_Rooms].Id)
                    rooms.Add(doc.GetElement(id) as Room);
            }
            // если элементы не выбраны, вывести предупреждение
            if (rooms.Count() == 0)
            {
                TaskDialog.Show("Предупреждение!", "Выберите те помещения, в которых необходимо обновить контуры полов.");
                return Result.Failed;
            }

            // rand supplies the wall base offsets set later; rndint is not read afterwards.
            Random rand = new Random();
            int rndint = rand.Next();
            string text_ouput = "";
            Stopwatch sw = new Stopwatch();
            sw.Start();
            
            // The first ViewFamilyType of any kind is the fallback; the loop below replaces it
            // with the first three-dimensional one it finds, which View3D.CreatePerspective needs.
            ElementId viewfamilytype = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType))
                .FirstElementId();

            foreach (ViewFamilyType vft in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
            {
                if (vft.ViewFamily == ViewFamily.ThreeDimensional)
                {
                    viewfamilytype = vft.Id;
                    break;
                }
            }

            TransactionGroup transactionGroup = new TransactionGroup(doc);
            transactionGroup.Start("Обновление контуров полов");

            // ReferenceIntersector works only against a 3D view, so a perspective view is made for
            // the ray casts and deleted again at the end.
            Transaction tr = new Transaction(doc, "Создание временных 3d видов");
            tr.Start();
            View3D threed = View3D.CreatePerspective(doc, viewfamilytype);
            tr.Commit();

            // floor_sel records which old floor to delete for each room and room_doors_sel what is
            // needed to build its replacement; both get one entry per room that passes every check
            // in the loop below.
            List<floor_for_delete> floor_sel = new List<floor_for_delete>();
            List<room_doors> room_doors_sel = new List<room_doors>();

            // All door instances are gathered once and reused for every room.
            var doors_ids = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Doors)
                .OfClass(typeof(FamilyInstance))
                .ToElementIds()
                .ToList();

            // Rooms that are missing, unplaced, of zero area or in another phase than
            // Settings.phasename are skipped without notice.
            foreach (Room selected_room in rooms)
            {
                if (selected_room == null)
                    continue;
                if (selected_room.Location == null)
                    continue;
                if (selected_room.Area.Equals(0))
                    continue;
                // выбраны только помещения, у которых фаза создания = указанной
                if (selected_room.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename)
                    continue;

                // ouputline becomes the room's signature: first-loop start points, door positions,
                // then the floor's area and bounding box. The same recipe is rebuilt after the new
                // floor is made, so an untouched room matches on the next run.
                Room selroom = selected_room;
                string ouputline = "";
                // The first boundary loop is used as the outline; the remaining loops of
                // unsortedSegments are not used in this pass.
                IList<IList<BoundarySegment>> unsortedSegments = selroom.GetBoundarySegments(new SpatialElementBoundaryOptions());
                IList<BoundarySegment> boundSegments = selroom.GetBoundarySegments(new SpatialElementBoundaryOptions()).First();
                foreach (BoundarySegment boundary_segm in boundSegments)
                {
                    ouputline += boundary_segm.GetCurve().GetEndPoint(0).X.ToString() + boundary_segm.GetCurve().GetEndPoint(0).Y.ToString() + "|";
                }

                List<ElementId> all_doors_in_room = new List<ElementId>();
                // A door belongs to the room when its FromRoom is this room; doors whose FromRoom
                // is null or throws are passed over.
                foreach (ElementId door_id in doors_ids)
                {
                    Element door = doc.GetElement(door_id);
                    FamilyInstance fam_inst_door = doc.GetElement(door_id) as FamilyInstance;
                    try
                    {
                        if (fam_inst_door.FromRoom == null)
                            continue;
                    }
                    catch { continue; }
                    if (fam_inst_door.FromRoom.Id == selroom.Id)
                    {
                        all_doors_in_room.Add(fam_inst_door.Id);
                        // записываем центр двери(если входит в стену)/точки та стене, попали ссылки на которые в стену(если входит в отдельное семейство)
                        if ((fam_inst_door.Host as Wall).WallType.Kind == WallKind.Basic)
                        {
                            ouputline += (door.Location as LocationPoint).Point?.ToString() + "|";
                        }
                        else if ((fam_inst_door.Host as Wall).WallType.Kind == WallKind.Curtain)
                        {
                            ouputline += fam_inst_door.HostParameter.ToString() + "|";
                        }
                    }
                }

                // фильтр по отметке и КАТЕГОРИИ
                ReferenceIntersector referenceIntersector_regular;
                Element curr_floor;
                try
                {
                    // The ray starts above the room's location point by half of the unbounded
                    // height and is cast straight down; the nearest floor it hits is taken as the
                    // room's floor. A miss throws and the catch skips the room.
                    XYZ sp = new XYZ((selected_room.Location as LocationPoint).Point.X, (selected_room.Location as LocationPoint).Point.Y, (selected_room.Location as LocationPoint).Point.Z + selected_room.UnboundedHeight / 2);
                    referenceIntersector_regular = new ReferenceIntersector(new ElementCategoryFilter(BuiltInCategory.OST_Floors), FindReferenceTarget.All, threed);
                    ReferenceWithContext referenceWithContext_regular = referenceIntersector_regular.FindNearest(sp, XYZ.BasisZ.Negate());

                    curr_floor = doc.GetElement(referenceWithContext_regular.GetReference().ElementId);
                    // Structural floors are left alone.
                    if (curr_floor.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL).AsInteger() == 1)
                        continue;
                    // A floor more than four times the room's area triggers a prompt; for example
                    // a 100 m² floor under a 20 m² room gives 5 and asks whether to continue or
                    // cancel the whole command.
                    if (curr_floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble() / selected_room.Area > 4)
                    {
                        TaskDialog dialog_warning = new TaskDialog("Предупреждение!");
                        dialog_warning.MainContent = "С помещением " + selected_room.Name + " соотнесен пол(" + curr_floor.Id + "), площадь которого значительно больше помещения. Продолжить или остановиться?";
                        dialog_warning.AddCommandLink(TaskDialogCommandLinkId.CommandLink1, "Продолжить");
                        dialog_warning.AddCommandLink(TaskDialogCommandLinkId.CommandLink2, "Прервать");
                        TaskDialogResult tResult = dialog_warning.Show();
                        if (TaskDialogResult.CommandLink1 == tResult) dialog_warning.Dispose();
                        if (TaskDialogResult.CommandLink2 == tResult) return Result.Cancelled;
                    }

                    ouputline += curr_floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble().ToString();
                    ouputline += (curr_floor.get_BoundingBox(null).Min + curr_floor.get_BoundingBox(null).Max).ToString();
                    // A floor created in another phase than the room's phase is not replaced.
                    if (curr_floor.CreatedPhaseId != selected_room.get_Parameter(BuiltInParameter.ROOM_PHASE).AsElementId())
                    {
                        continue;
                    }
                }
                catch { continue; }

                string data_old = "";
                Schema schema;
                // Reads the signature saved by an earlier run. When the schema lookup or read
                // fails, the catch builds the schema and uses a placeholder instead, so the room
                // is processed.
                try
                {
                    schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(new System.Guid(schemaGuid));
                    Entity entity = selroom.GetEntity(schema);
                    data_old = entity.Get<string>(schema.GetField("spisok_dannih"));
                }
                catch
                {
                    SchemaBuilder schemaBuilder = new SchemaBuilder(new System.Guid(schemaGuid));
                    schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                    FieldBuilder fieldBuilder = schemaBuilder.AddSimpleField("spisok_dannih", typeof(string));
                    schemaBuilder.SetSchemaName("FloorStorage");
                    Schema schema_new = schemaBuilder.Finish();
                    data_old = "12345";
                }
                // An unchanged signature means outline, doors and floor are as they were when the
                // floor was last built, so the room is skipped.
                if (ouputline == data_old)
                    continue;

                floor_sel.Add(new floor_for_delete() { upd_room = selroom, del_floor_id = curr_floor.Id });
                room_doors_sel.Add(new room_doors()
                {
                    room_cl = selroom,
                    door_ids = all_doors_in_room,
                    new_fl_type = (curr_floor as Floor).FloorType,
                    HeightAboveLevel = curr_floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble()
                });
            }

            // For every door in a basic wall, the walls to be probed are the joined elements with
            // category value -2000011 and nonzero CURVE_ELEM_LENGTH, plus the host wall itself,
            // which is added last.
            List<doors_hostedwalls> doorswallspairs = new List<doors_hostedwalls>();
            foreach (room_doors rd in room_doors_sel)
            {
                foreach (ElementId elid_door in rd.door_ids)
                {
                    Element el = (doc.GetElement(elid_door) as FamilyInstance).Host;
                    if ((el as Wall).WallType.Kind != WallKind.Basic)
                        continue;
                    List<ElementId> wallTowallIds = (List<ElementId>)JoinGeometryUtils.GetJoinedElements(doc, el);
                    List<ElementId> wallTowallIds_with_doors = new List<ElementId>();
                    foreach (ElementId wall_id in wallTowallIds)
                    {
                        if (Core.Utils.GetValueOfID(doc.GetElement(wall_id).Category.Id) == -2000011)
                        {
                            if (doc.GetElement(wall_id).get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsInteger() != 0)
                                wallTowallIds_with_doors.Add(wall_id);
                        }
                    }
                    wallTowallIds_with_doors.Add(el.Id);

                    doorswallspairs.Add(new doors_hostedwalls() { door_id = elid_door, walls_ids = wallTowallIds_with_doors });
                }
            }
            List<walls_curves> wallcurvespairs = new List<walls_curves>();

            // Everything done inside t2 is rolled back, both at its end and on failure; only the
            // edge lists gathered in wallcurvespairs survive it.
            using (Transaction t2 = new Transaction(doc, "Сдвинули вниз"))
            {
                try
                {
                    t2.Start();
                    //разгруппировываем все группы
                    foreach (Element elGroupType in new FilteredElementCollector(doc).OfClass(typeof(GroupType)))
                    {
                        GroupType currGroupType = (GroupType)(elGroupType);
                        if (currGroupType.Groups.Size > 0)
                        {
                            foreach (Group currGroup in currGroupType.Groups)
                            {
                                currGroup.UngroupMembers();
                            }
                        }
                    }
                    doc.Regenerate();

                    foreach (doors_hostedwalls dhw in doorswallspairs)
                    {
                        foreach (ElementId wallid in dhw.walls_ids)
                        {
                            try
                            {
                                // A base offset driven by a global parameter cannot be set
                                // directly, so the link is dropped first; the rollback later
                                // restores it.
                                if (doc.GetElement(wallid).get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).GetAssociatedGlobalParameter() != null)
                                {
                                    doc.GetElement(wallid).get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).DissociateFromGlobalParameter();
                                }
                                // The base offset is set between -1.000 and -1.999 internal length
                                // units, for example -1.5 when Next returns 1500.
                                doc.GetElement(wallid).get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).Set(rand.Next(1000, 2000) / 1000.0 * -1);
                            }
                            catch { }
                        }
                    }
                    // Regeneration makes the lowered walls' geometry current before their edges
                    // are read.
                    doc.Regenerate();

                    List<ElementId> damageddoorstodelete = new List<ElementId>();
                    // Collects every solid edge of each probed wall while the doors still cut it,
                    // then queues the door for deletion; a wall whose geometry read fails is
                    // skipped but its door is still deleted.
                    foreach (doors_hostedwalls dhw in doorswallspairs)
                    {
                        foreach (ElementId wallid in dhw.walls_ids)
                        {
                            try
                            {
                                GeometryElement geomEle = doc.GetElement(wallid).get_Geometry(new Options());
                                IList<Curve> tmp_curves = new List<Curve>();
                                foreach (GeometryObject geomObj in geomEle)
                                {
                                    Solid geomSolid = geomObj as Solid;
                                    if (null == geomSolid)
                                    {
                                    }
                                    else
                                    {
                                        foreach (Edge edge in (geomObj as Solid).Edges)
                                        {
                                            tmp_curves.Add(edge.AsCurve());
                                        }
                                    }
                                }
                                wallcurvespairs.Add(new walls_curves() { walls_ids = wallid, door_id = dhw.door_id, curves_full = tmp_curves });
                            }
                            catch { }
                        }
                        damageddoorstodelete.Add(dhw.door_id);
                    }
                    // The doors are deleted together and the model regenerated, so each wall's
                    // edges can be read again without the door cuts.
                    doc.Delete(damageddoorstodelete);
                    doc.Regenerate();

                    // curves_bez_dverei holds the same walls' edges with no doors; edges present
                    // only in curves_full belong to a door opening.
                    foreach (walls_curves wc in wallcurvespairs)
                    {
                        IList<Curve> bezdverei_curves_all = new List<Curve>();                         
                        foreach (GeometryObject geomObj in doc.GetElement(wc.walls_ids).get_Geometry(new Options()))
                        {
                            Solid geomSolid = geomObj as Solid;
                            if (null == geomSolid)
                            {
                            }
                            else
                            {
                                foreach (Edge edge in (geomObj as Solid).Edges)
                                {
                                    bezdverei_curves_all.Add(edge.AsCurve());
                                }
                            }
                        }
                        wc.curves_bez_dverei = bezdverei_curves_all;
                    }
                    t2.RollBack();
                }
                catch
                {
                    if (t2 != null)
                    {
                        t2.RollBack();
                    }
                }
            }
            
            // Turns each wall's edge lists into curves_itog, the opening edges that lie at the
            // door's own height next to the door.
            foreach (walls_curves wc in wallcurvespairs)
            {
                XYZ doorpoint_3D = (doc.GetElement(wc.door_id).Location as LocationPoint).Point;

                IList<Curve> bordercurves = new List<Curve>();
                IList<Curve> bordercurves_bordercurvesNOdoors = new List<Curve>();
                IList<Curve> bordercurves_itog = new List<Curve>();

                // The full edge whose midpoint is closest to the door's location point sets
                // Z_of_doorpoint_3D, the height at which opening edges are sought.
                double min_difference = 1000;
                double Z_of_doorpoint_3D = 0;
                foreach (Curve crv in wc.curves_full)
                {
                    if (doorpoint_3D.DistanceTo(crv.Evaluate(0.5, true)) < min_difference)
                    {
                        min_difference = doorpoint_3D.DistanceTo(crv.Evaluate(0.5, true));
                        Z_of_doorpoint_3D = crv.Evaluate(0.5, true).Z;
                    }
                }

                // Edges whose midpoint matches a door-free edge midpoint are wall edges and
                // dropped; remaining edges are kept when their midpoint Z matches that height to
                // two decimals.
                foreach (Curve crv in wc.curves_full)
                {
                    bool flag_need_delete = false;
                    XYZ midpoint = crv.Evaluate(0.5, true);
                    if (wc.curves_bez_dverei == null)
                        continue;
                    foreach (Curve crv_bd in wc.curves_bez_dverei)
                    {
                        if (midpoint.IsAlmostEqualTo(crv_bd.Evaluate(0.5, true)))
                        {
                            flag_need_delete = true;
                        }
                    }
                    if (!flag_need_delete)
                    {
                        if (!bordercurves.Contains(crv)
                            && Math.Round(midpoint.Z, 2) == Math.Round(Z_of_doorpoint_3D, 2))
                        {
                            bordercurves.Add(crv);
                        }
                    }
                }

                double wallcurve_length = 0;
                double mindist = 10000;
                XYZ nearest_mid_p = new XYZ(0, 0, 0);
                XYZ doorpoint_3D_onZ0 = new XYZ(doorpoint_3D.X, doorpoint_3D.Y, Z_of_doorpoint_3D);

                // The kept edge closest to the door point lifted to that height gives the
                // reference midpoint and length.
                foreach (Curve crv in bordercurves)
                {
                    if (doorpoint_3D_onZ0.DistanceTo(crv.Evaluate(0.5, true)) < mindist)
                    {
                        mindist = doorpoint_3D_onZ0.DistanceTo(crv.Evaluate(0.5, true));
                        nearest_mid_p = crv.Evaluate(0.5, true);
                        wallcurve_length = crv.Length;
                    }
                }
                // The threshold is the distance from an edge's middle to a far corner of a length
                // by wall-width rectangle; for length 3 and width 0.5 it is √(1.5² + 0.5²) ≈ 1.58,
                // and edges within 1.1 times that (≈ 1.74) of the reference midpoint are kept.
                double threshold_for_wall_in_XY = Math.Sqrt(Math.Pow(wallcurve_length / 2, 2) + Math.Pow((doc.GetElement(wc.walls_ids) as Wall).Width, 2));

                foreach (Curve crv in bordercurves)
                {
                    if (nearest_mid_p.DistanceTo(crv.Evaluate(0.5, true))
                        < threshold_for_wall_in_XY * 1.1)
                        bordercurves_itog.Add(crv);
                }
                wc.curves_itog = bordercurves_itog;

            }

            // Second pass: for each room to update, builds the new outline, replaces the floor and
            // stores the new signature.
            foreach (room_doors rd in room_doors_sel)
            {
                FloorType floortype = rd.new_fl_type;
                // This signature is built in the same order as the first pass so the stored value
                // matches a later run's comparison.
                string ouputline = "";

                SpatialElement selroom = rd.room_cl;
                Level level = selroom.Level;

                IList<IList<BoundarySegment>> unsortedSegments = selroom.GetBoundarySegments(new SpatialElementBoundaryOptions());
                IList<BoundarySegment> boundSegments = selroom.GetBoundarySegments(new SpatialElementBoundaryOptions()).First();
                IList<Curve> room_curves = new List<Curve>();
                foreach (BoundarySegment boundary_segm in boundSegments)
                {
                    room_curves.Add(boundary_segm.GetCurve());
                    ouputline += boundary_segm.GetCurve().GetEndPoint(0).X.ToString()
                        + boundary_segm.GetCurve().GetEndPoint(0).Y.ToString() + "|";
                }
                // Utils.SortCurves orders the outline curves before CurveLoop.Create builds a loop
                // from them.
                IList<Curve> sb_crv = Utils.SortCurves(room_curves);
                CurveLoop crvloop = CurveLoop.Create(sb_crv);
                List<CurveLoop> crvloops = new List<CurveLoop> { crvloop };
                // The room outline is extruded 20 units upward so door prisms can be united with
                // it as solids.
                Solid pl2 = GeometryCreationUtilities.CreateExtrusionGeometry(crvloops, XYZ.BasisZ, 20);

                List<Solid> door_solids = new List<Solid>();
                List<Solid> damaged_doors_solids = new List<Solid>();

                foreach (ElementId elid_door in rd.door_ids)
                {
                    Element el = doc.GetElement(elid_door);
                    FamilyInstance d = el as FamilyInstance;
                    // Only doors in basic walls can add a prism; doors in curtain walls only add
                    // to the signature.
                    if ((d.Host as Wall).WallType.Kind == WallKind.Basic)
                    {
                        ouputline += (el.Location as LocationPoint).Point?.ToString() + "|";

                        // Only doors whose level offset equals the room's base offset, to 5
                        // decimals, get the slab extended under them.
                        if (Math.Round(d.get_Parameter(BuiltInParameter.FAMILY_LEVEL_OFFSET_PARAM).AsDouble(), 5) == Math.Round(selroom.get_Parameter(BuiltInParameter.ROOM_LOWER_OFFSET).AsDouble(), 5))
                        {
                            // Uses the opening edges found for this door in any probed wall.
                            foreach (walls_curves wc in wallcurvespairs)
                            {
                                if (wc.door_id == elid_door)
                                {
                                    try
                                    {
                                        // wc.curves_itog есть список из 4х curve; если меньше просто пропускаем
                                        IList<Curve> bcrv_all_dr = wc.curves_itog;
                                        if (bcrv_all_dr.Count != 4)
                                            continue;

                                        // Orders the four edges end to start, reversing some if
                                        // needed, so they can form a closed loop.
                                        SortCurvesContiguous(bcrv_all_dr);

                                        IList<Curve> bcrv_all_dr_converted = new List<Curve>();
                                        foreach (Curve curv in bcrv_all_dr)
                                        {
                                            // Each edge is moved to the Z of the room's location
                                            // point, giving a flat loop.
                                            XYZ p1 = new XYZ(curv.GetEndPoint(0).X, curv.GetEndPoint(0).Y, (selroom.Location as LocationPoint).Point.Z);
                                            XYZ p2 = new XYZ(curv.GetEndPoint(1).X, curv.GetEndPoint(1).Y, (selroom.Location as LocationPoint).Point.Z);
                                            Line converted_line = Line.CreateBound(p1, p2);
                                            bcrv_all_dr_converted.Add(converted_line);
                                        }
                                        CurveLoop crvloop_2 = null;
                                        try
                                        {
                                            // A loop that cannot be formed leaves crvloop_2 null;
                                            // the extrusion then throws and the outer catch drops
                                            // this door's prism.
                                            crvloop_2 = CurveLoop.Create(bcrv_all_dr_converted);
                                        }
                                        catch { }
                                        List<CurveLoop> crvloops2 = new List<CurveLoop>();
                                        crvloops2.Add(crvloop_2);
                                        Solid pl2_2 = GeometryCreationUtilities.CreateExtrusionGeometry(crvloops2, XYZ.BasisZ, 20);
                                        damaged_doors_solids.Add(pl2_2);
                                    }
                                    catch { }
                                }
                            }
                        }
                    }
                    else if ((d.Host as Wall).WallType.Kind == WallKind.Curtain)
                    {
                        ouputline += d.HostParameter.ToString() + "|";
                    }
                }
                // Door prisms are united pairwise in order: with three prisms trebol becomes [s0,
                // s0∪s1, s0∪s1∪s2], and its last item is the union of all.
                if (damaged_doors_solids.Any())
                {
                    if (damaged_doors_solids.Count == 1)
                        door_solids.Add(damaged_doors_solids[0]);
                    else
                    {
                        List<Solid> trebol = new List<Solid>();
                        trebol.Add(damaged_doors_solids[0]);
                        for (int i = 1; i < damaged_doors_solids.Count; i++)
                        {
                            trebol.Add(BooleanOperationsUtils.ExecuteBooleanOperation(trebol[i-1], damaged_doors_solids[i], BooleanOperationsType.Union));
                        }
                        door_solids.Add(trebol.Last());
                    }
                }

                // The room prism is united with the door solids the same way, and pl2 becomes the
                // combined solid.
                List<Solid> padla = new List<Solid>();
                if (door_solids.Count > 0)
                {
                    padla.Add(BooleanOperationsUtils.ExecuteBooleanOperation(pl2, door_solids[0], BooleanOperationsType.Union));
                    if (door_solids.Count > 1)
                    {
                        for (int i = 1; i < door_solids.Count; i++)
                        {
                            padla.Add(BooleanOperationsUtils.ExecuteBooleanOperation(padla[i - 1], door_solids[i], BooleanOperationsType.Union));
                        }
                    }
                    pl2 = padla.Last();
                }

                CurveArray curveArr = new CurveArray();
                List<Curve> crvs_2 = new List<Curve>();
                // The first face whose normal points straight down is the solid's bottom face; its
                // edges become the new floor outline in crvs_2.
                foreach (Face f in pl2.Faces)
                {
                    double zDirection = -1;
                    UV dummy = new UV();
                    if (f.ComputeNormal(dummy).Z == zDirection)
                    {
                        EdgeArrayArray arrayArr = f.EdgeLoops;
                        foreach (EdgeArray curveArray in arrayArr)
                        {
                            foreach (Edge edg in curveArray)
                            {
                                curveArr.Append(edg.AsCurve());
                                crvs_2.Add(edg.AsCurve());
                            }
                        }
                        break;
                    }
                }
                // обновляем пол
                Transaction floorupd = new Transaction(doc, "Обновление полов в помещении " + rd.room_cl.Name);
                // The preprocessor deletes warnings and rolls back on errors, and
                // SetClearAfterRollback drops the failure messages after a rollback.
                FailureHandlingOptions failOpt = floorupd.GetFailureHandlingOptions();
                MyPreProcessor preproc = new MyPreProcessor();
                failOpt.SetClearAfterRollback(true);
                failOpt.SetFailuresPreprocessor(preproc);
                floorupd.SetFailureHandlingOptions(failOpt);

                try
                {
                    floorupd.Start();
                    // Deletes the floor found for this room in the first pass; a failed delete is
                    // ignored.
                    foreach (floor_for_delete ffd in floor_sel)
                    {
                        try
                        {
                            if (ffd.upd_room.Id == selroom.Id)
                                doc.Delete(ffd.del_floor_id);
                        }
                        catch { }
                    }

                    IList<CurveLoop> crvloop_dlya_flor = new List<CurveLoop>();
                    crvloop_dlya_flor.Add(CurveLoop.Create(crvs_2));
                    // The new floor reuses the old floor's type, the room's level and the stored
                    // height offset.
                    Floor floor = Floor.Create(doc, crvloop_dlya_flor, floortype.Id, level.Id);           
                    floor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).Set(rd.HeightAboveLevel);

                    // The floor is regenerated before the room's inner boundary loops are cut into
                    // it as openings.
                    doc.Regenerate();
                    if (unsortedSegments.Count > 1)
                    {
                        for (int i = 1; i < unsortedSegments.Count; i++)
                        {
                            CurveArray crvArr2 = new CurveArray();
                            foreach (BoundarySegment bSeg in unsortedSegments[i])
                            {
                                crvArr2.Append(bSeg.GetCurve());
                            }
                            floor.Document.Create.NewOpening(floor, crvArr2, true);
                        }
                    }
                    // Ends the signature with the new floor's area and bounding box, the same
                    // items the first pass read from the floor under the room.
                    ouputline += floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble().ToString();
                    ouputline += (floor.get_BoundingBox(null).Min + floor.get_BoundingBox(null).Max).ToString();
                    // With calc_fl_area on, the room parameter named by Settings.floor_area
                    // receives the new floor's computed area.
                    if (Zalvovik.Settings.Default.calc_fl_area == true)
                    {
                        selroom.LookupParameter(Zalvovik.Settings.Default.floor_area)
                            .Set(floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble());
                    }

                    // The signature replaces any entity on the room; when no stored entity is
                    // found, the schema is built first.
                    if (!CheckStorageExists(selroom, schemaGuid))
                    {
                        SchemaBuilder schemaBuilder = new SchemaBuilder(new System.Guid(schemaGuid));
                        schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                        FieldBuilder fieldBuilder = schemaBuilder.AddSimpleField("spisok_dannih", typeof(string));
                        schemaBuilder.SetSchemaName("FloorStorage");
                        Schema schema = schemaBuilder.Finish();

                        Entity entity = new Entity(schema);
                        entity.Set<string>(schema.GetField("spisok_dannih"), ouputline);
                        selroom.SetEntity(entity);
                    }
                    else
                    {
                        Schema schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(new System.Guid(schemaGuid));
                        Entity entity = new Entity(schema);
                        entity.Set<string>(schema.GetField("spisok_dannih"), ouputline);
                        selroom.SetEntity(entity);
                    }

                    ouputline = "";
                    floorupd.Commit(failOpt);
                }
                catch
                {
                    text_ouput += "При обработке помещния: " + rd.room_cl.Name + "возникли ошибки\n";
                    if (floorupd != null)
                        floorupd.RollBack();
                }
            }

            // The temporary 3D view is removed, then the group is assimilated so the run forms one
            // entry in the undo history.
            Transaction tr2 = new Transaction(doc, "Удаление временных 3d видов");
            tr2.Start();
            doc.Delete(threed.Id);
            tr2.Commit();
            transactionGroup.Assimilate();

            sw.Stop();
            TaskDialog.Show("Обновление пола", "Затрачено времени: " + Convert.ToString(sw.Elapsed.TotalSeconds) + " сек." + "\n" + text_ouput);
            return Result.Succeeded;
        }
        /// <summary>
        /// Handles failures of the floor transaction: warnings are deleted, and the first error met
        /// deletes all warnings and asks for rollback.
        /// </summary>
        public class MyPreProcessor : IFailuresPreprocessor
        {
            FailureProcessingResult IFailuresPreprocessor.PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                string transName = failuresAccessor.GetTransactionName();
                IList<FailureMessageAccessor> failList = failuresAccessor.GetFailureMessages();
                if (failList.Count == 0)
                    return FailureProcessingResult.Continue;
                // Transactions whose name contains this word, as the floor transaction's does, get
                // the error check; for any other transaction all warnings are deleted and
                // processing continues.
                if (transName.Contains("Обновление"))
                {
                    // Warnings met before an error are deleted one by one; at the first error the
                    // remaining warnings go too and the transaction is rolled back.
                    foreach (FailureMessageAccessor failure in failList)
                    {
                        if (failure.GetSeverity() == FailureSeverity.Error)
                        {
                            failuresAccessor.DeleteAllWarnings();
                            return FailureProcessingResult.ProceedWithRollBack;
                        }
                        else
                        {
                            failuresAccessor.DeleteWarning(failure);
                        }
                    }
                }
                else
                {
                    foreach (FailureMessageAccessor failure in failList)
                    {
                        failuresAccessor.DeleteAllWarnings();
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }
        /// <summary>
        /// Returns true when the schema exists and the element holds an entity of it; a failed
        /// lookup or read returns false.
        /// </summary>
        bool CheckStorageExists(Element elem, string schemaGuid)
        {
            try
            {
                Schema schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(new System.Guid(schemaGuid));
                Entity entity = elem.GetEntity(schema);
                if (entity.Schema != null)
                    return true;
            }
            catch
            {
                return false;
            }
            return false;
        }
        /// <summary>
        /// Endpoint distance below which SortCurvesContiguous treats two curve ends as the same
        /// point.
        /// </summary>
        const double Tolerance = 0.00520833333333333;
        /// <summary>
        /// Reorders the list in place so that each curve starts where the previous one ends. For
        /// each position it finds a later curve whose start or end touches the current end, moves
        /// it to the next slot and reverses it when it matched by its end. Example: A(0→1), C(2→3),
        /// B(2→1) becomes A, B reversed (1→2), C.
        /// </summary>
        public static void SortCurvesContiguous(IList<Curve> curves)
        {
            var numCurves = curves.Count;

            for (var i = 0; i < numCurves; i++)
            {
                var endPt = curves[i].GetEndPoint(1);

                var found = i + 1 >= numCurves;

                // Find curve with start point = end point.

                for (var j = i + 1; j < numCurves; ++j)
                {
                    if (curves[j].GetEndPoint(0)
                        .DistanceTo(endPt) < Tolerance)
                    {
                        // A match further down is swapped into slot i + 1; a match already there
                        // stays put.
                        if (i + 1 != j)
                        {
                            var tmp = curves[i + 1];
                            curves[i + 1] = curves[j];
                            curves[j] = tmp;
                        }
                        found = true;
                        break;
                    }
                    else if (curves[j].GetEndPoint(1)
                        .DistanceTo(endPt) < Tolerance)
                    {
                        if (i + 1 != j)
                        {
                            var tmp = curves[i + 1];
                            curves[i + 1] = CreateReversedCurve(curves[j]);
                            curves[j] = tmp;
                        }
                        else
                        {
                        curves[i + 1] = CreateReversedCurve(curves[j]);
                        }

                        found = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the same curve running the other way; lines swap their endpoints and arcs keep
        /// their midpoint as the third point, while any other curve type throws.
        /// </summary>
        private static Curve CreateReversedCurve(Curve orig)
        {
            Curve reversed;
            if (orig is Line)
            {
                reversed = Line.CreateBound(orig.GetEndPoint(1), orig.GetEndPoint(0));
            }
            else if (orig is Arc)
            {
                reversed = Arc.Create(orig.GetEndPoint(1), orig.GetEndPoint(0), orig.Evaluate(.5, true));
            }
            else
            {
                throw new Exception("CreateReversedCurve - Unreachable");
            }
            return reversed;
        }
        /// <summary>
        /// Identifies the extensible-storage schema FloorStorage whose string field spisok_dannih
        /// holds each room's signature.
        /// </summary>
        public static string schemaGuid = "796f2a17-0ba6-4b32-8664-d4d086b10722";
        /// <summary>
        /// Pairs a room with the floor to delete when its floor is rebuilt.
        /// </summary>
        public class floor_for_delete
        {
            public Room upd_room { get; set; }
            public ElementId del_floor_id { get; set; }
        }
        /// <summary>
        /// Per-room data kept from the first pass: the room, its doors, and the old floor's type
        /// and height offset for the new floor.
        /// </summary>
        public class room_doors
        {
            public Room room_cl { get; set; }
            public List<ElementId> door_ids { get; set; }
            public FloorType new_fl_type { get; set; }
            public double HeightAboveLevel { get; set; }
        }
        /// <summary>
        /// A door with the walls probed for its opening: joined elements that pass the category and
        /// length test, then the host wall last.
        /// </summary>
        public class doors_hostedwalls
        {
            public ElementId door_id { get; set; }
            public List<ElementId> walls_ids { get; set; }
        }
        /// <summary>
        /// Edges of one probed wall for one door: with the door (curves_full), without it
        /// (curves_bez_dverei), and the opening edges kept at the door's height (curves_itog).
        /// </summary>
        public class walls_curves
        {
            public ElementId walls_ids { get; set; }
            public ElementId door_id { get; set; }
            public IList<Curve> curves_full { get; set; }
            public IList<Curve> curves_bez_dverei { get; set; }
            public IList<Curve> curves_itog { get; set; }
        }
    }
}
