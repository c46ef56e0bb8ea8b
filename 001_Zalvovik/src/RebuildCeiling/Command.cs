/*
 * Revit command that rebuilds ceilings for rooms whose geometry changed since the last rebuild.
 * For each room in the configured phase (only selected rooms if the selection holds any), it casts
 * a ray straight up in a temporary 3D view to find the nearest ceiling. From that ceiling and the
 * room it builds a signature string and compares it with one stored in the room's extensible
 * storage. Rooms whose signature differs have their ceiling deleted and recreated from the room
 * boundary, each in its own transaction, and the new signature is saved. All work sits in one
 * transaction group that is assimilated at the end, and elapsed time and per-room errors are
 * reported.
 */
#region Namespaces

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Zalvovik.Core;
using Application = Autodesk.Revit.ApplicationServices.Application;
using System.Collections;
using Settings = Zalvovik.Settings;


#endregion

namespace RebuildCeiling
{
    /// <summary>
    /// Manual mode is required because the command opens its own transaction group and
    /// transactions.
    /// </summary>
    [TransactionAttribute(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        /// <summary>
        /// This identifies the "CeilingStorage" schema, which has one string field, CeilingInfo,
        /// holding each room's last signature. The schema is registered on first need.
        /// </summary>
        public static string schemaGuid = "206f2a17-0ba6-4b32-8664-d4d086b10729";
        /// <summary>
        /// Pairs a room with the id of the ceiling found above it, so that ceiling can be deleted
        /// inside the same room's rebuild transaction.
        /// </summary>
        public class floor_for_delete
        {
            public Room upd_room { get; set; }
            public ElementId del_floor_id { get; set; }
        }
        /// <summary>
        /// Holds what the replacement ceiling needs: the room, the type of the found ceiling, and
        /// its height offset from the level.
        /// </summary>
        public class the_new_floors
        {
            public Autodesk.Revit.DB.Architecture.Room room_cl { get; set; }
            public CeilingType new_fl_type { get; set; }
            public double abovelevel { get; set; }
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            Document doc = uiDoc.Document;
            if (Settings.Default.tnMode)
            {
                TNStatistics.Default.CeilingRebuild++;
                TNStatistics.Default.Save();
            }
            String message_er = "";
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            // The command ends as Failed when the model has no Ceiling elements at all, since
            // there would be nothing to compare or replace.
            if (!(from Element element in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Ceilings).OfClass(typeof(Ceiling)) select element).Any())
            { TaskDialog.Show("Предупреждение!", "В проекте не удалось найти потолки. \nНечего обрабатывать."); return Result.Failed; }
            // This list only confirms that at least one room with positive area exists. The rooms
            // actually processed are collected again below.
            var all_rooms = new List<SpatialElement>();
            foreach (Room el in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms))
            {
                if ((el as SpatialElement).Area > 0)
                    all_rooms.Add(el as SpatialElement);
            }
            if (!(from SpatialElement element in all_rooms select element).Any())
            { TaskDialog.Show("Внимание!", "В проекте не обнаружено размещенных помещений. Нечего обрабатывать."); return Result.Failed; }
            // The first ViewFamilyType serves as a fallback, and the loop replaces it with the
            // first three-dimensional one. The perspective view needs that type.
            ElementId levelTypeId = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).FirstElementId();
            foreach (ViewFamilyType vt in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
            {
                if (vt.ViewFamily == ViewFamily.ThreeDimensional)
                { levelTypeId = vt.Id; break; }
            }
            // The group spans view creation, every per-room transaction and view deletion.
            // Assimilate at the end merges them into one undo step.
            TransactionGroup TG = new TransactionGroup(doc);
            TG.Start("Rebuild Ceilings");
            var transaction = new Transaction(doc, "Create temporary 3d View");
            transaction.Start();
            // ReferenceIntersector needs a View3D, so this perspective view exists only for the
            // ray casts and is deleted after the loop.
            View3D view3D_tmp = View3D.CreatePerspective(doc, levelTypeId);
            transaction.Commit();

            var rooms = new FilteredElementCollector(doc);

            // If at least one selected element is a room, only the selection is used, filtered to
            // rooms. Example: a wall plus two selected rooms gives those two rooms; a selection of
            // walls only gives all rooms.
            bool is_selected = false;
            ICollection<ElementId> selectedIds = uiDoc.Selection.GetElementIds();
            foreach (ElementId id in selectedIds)
            {
                if (doc.GetElement(id).Category.Id == doc.Settings.Categories.get_Item(BuiltInCategory.OST_Rooms).Id)
                    is_selected = true;
            }


            if (is_selected)
            {
                rooms = new FilteredElementCollector(doc, selectedIds).OfCategory(BuiltInCategory.OST_Rooms);
            }
            else
                rooms = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms);
            List<floor_for_delete> fl_fordel = new List<floor_for_delete>();
            List<the_new_floors> fl_tocreate = new List<the_new_floors>();

            // First pass: nothing is modified here. Each changed room adds one entry to both
            // lists, in the same order.
            foreach (Room room_cl0 in rooms)
            {
                if (room_cl0 == null) continue;
                if (room_cl0.Location == null) continue;
                if (room_cl0.Area.Equals(0)) continue;
                // The phase is matched by its display string against the phasename setting, and
                // rooms in any other phase are skipped.
                if (room_cl0.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Settings.Default.phasename) continue;
                var room_cl = room_cl0 as SpatialElement;
                string CeilingString = "";

                // Only the first (outer) boundary loop goes into the signature. Each segment
                // appends its start X and Y with no separator between them, then a bar. Example: a
                // start point of (3, 4) adds "34|".
                IList<BoundarySegment> acontBoundSegm0 = room_cl.GetBoundarySegments(new SpatialElementBoundaryOptions()).First();
                foreach (BoundarySegment bs in acontBoundSegm0)
                {
                    CeilingString = CeilingString + (bs.GetCurve().GetEndPoint(0).X).ToString() + (bs.GetCurve().GetEndPoint(0).Y).ToString() + "|";
                }
                Element transFloor;
                try
                {
                    var lp = (room_cl as Element).Location as LocationPoint;
                    // Only ceilings are hit. FindNearest from the room's location point along +Z
                    // returns the closest one above. With no hit the result is null and
                    // GetReference throws, which the catch turns into a skip.
                    ReferenceIntersector refIntersector = new ReferenceIntersector(new ElementCategoryFilter(BuiltInCategory.OST_Ceilings),
               FindReferenceTarget.All, view3D_tmp);
                    ReferenceWithContext refWithContext = refIntersector.FindNearest(lp.Point, XYZ.BasisZ);
                    Reference reference = refWithContext.GetReference();
                    transFloor = doc.GetElement(reference.ElementId);
                    // Appending the height offset and the sum of the bounding box corners (twice
                    // its centre) means moving the ceiling vertically or in plan changes the
                    // signature.
                    var f3_h = transFloor.get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble();  //Высота поверхности от уровня
                    var f3_bb = transFloor.get_BoundingBox(null).Min + transFloor.get_BoundingBox(null).Max;
                    CeilingString = CeilingString + f3_h.ToString();
                    CeilingString = CeilingString + f3_bb.ToString();
                    // Выбираем только тот потолок, который находится в той же фазе, что и помещение
                    if (transFloor.CreatedPhaseId != room_cl.get_Parameter(BuiltInParameter.ROOM_PHASE).AsElementId()) continue;
                }
                catch { continue; }

                string oldstr = "";
                Schema schema;
                Entity entity;
                // Reads the signature stored on the room. When this throws, for example because
                // the schema is not registered yet, the catch below registers the schema if
                // needed.
                try
                {
                    Guid gui0 = new Guid(schemaGuid);
                    schema = Schema.Lookup(gui0);
                    entity = room_cl.GetEntity(schema);
                    oldstr = entity.Get<string>(schema.GetField("CeilingInfo"));
                }
                catch
                {
                    if (Schema.Lookup(new Guid(schemaGuid)) == null)
                    {
                        SchemaBuilder stb = new SchemaBuilder(new Guid(schemaGuid));
                        stb.SetReadAccessLevel(AccessLevel.Public);
                        FieldBuilder fb = stb.AddSimpleField("CeilingInfo", typeof(string));
                        stb.SetSchemaName("CeilingStorage");
                        Schema schema1 = stb.Finish();
                    }
                    // A fixed value is used when nothing could be read, so the comparison below
                    // queues the room unless its signature is exactly this text.
                    oldstr = "12345";

                }
                // An equal signature means the room boundary and the ceiling are unchanged since
                // the last run, so the room is left alone.
                if (CeilingString == oldstr)
                {
                    continue;
                }
                fl_fordel.Add(new floor_for_delete() { upd_room = room_cl as Room, del_floor_id = transFloor.Id });
                // The replacement keeps the found ceiling's type and its
                // CEILING_HEIGHTABOVELEVEL_PARAM value.
                fl_tocreate.Add(new the_new_floors
                {
                    room_cl = room_cl as Room,
                    new_fl_type = doc.GetElement(((transFloor as Ceiling).GetTypeId())) as CeilingType,
                    abovelevel = transFloor.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble()
                });
            }

            // Second pass: each queued room is rebuilt in its own transaction, so one failure does
            // not undo the others.
            foreach (var el in fl_tocreate)
            {
                var ctype = el.new_fl_type;
                string CeilingString = "";
                var room_cl = el.room_cl;
                Autodesk.Revit.DB.Level level = room_cl.Level;
                // All loops are read for the openings below, and the first loop again for the
                // outline. The signature is rebuilt the same way as in the first pass.
                IList<IList<BoundarySegment>> acontBoundSegm = room_cl.GetBoundarySegments(new SpatialElementBoundaryOptions());
                IList<BoundarySegment> acontBoundSegm0 = room_cl.GetBoundarySegments(new SpatialElementBoundaryOptions()).First();
                IList<Curve> curves = new List<Curve>();
                foreach (BoundarySegment bs in acontBoundSegm0)
                {
                    curves.Add(bs.GetCurve());
                    CeilingString = CeilingString + (bs.GetCurve().GetEndPoint(0).X).ToString() + (bs.GetCurve().GetEndPoint(0).Y).ToString() + "|";
                }

                // The segment curves go through SortCurves before CurveLoop.Create, which needs
                // them to form a contiguous chain.
                IList<Curve> sortedCurves = Core.SortCurvesUtils.SortCurves(curves);
                CurveLoop oneCurveLoop_cl = CurveLoop.Create(sortedCurves);

                IList<CurveLoop> lstCrvLps_cl = new List<CurveLoop> { oneCurveLoop_cl };
                // The transaction name includes the room name. The failure preprocessor and
                // ClearAfterRollback are attached before Start, so they apply to this transaction.
                Transaction T = new Transaction(doc, "Обновление контуров потолка в помещении " + (el.room_cl as Element).Name);
                FailureHandlingOptions failOpt = T.GetFailureHandlingOptions();
                MyPreProcessor m_preproc = new MyPreProcessor();
                failOpt.SetClearAfterRollback(true);
                failOpt.SetFailuresPreprocessor(m_preproc);
                T.SetFailureHandlingOptions(failOpt);
                try
                {
                    T.Start();
                    // Only the ceiling recorded for this room is deleted, inside this transaction,
                    // so a rollback restores it. Delete errors are swallowed, such as when an
                    // earlier room's committed transaction already removed a ceiling both rooms
                    // hit.
                    foreach (var gg in fl_fordel)
                    {
                        try
                        {
                            if ((gg.upd_room as Element).Id == (room_cl as Element).Id) doc.Delete(gg.del_floor_id);
                        }
                        catch { }
                    }

                    Ceiling cl1 = null;

                    // The new ceiling uses the outer loop on the room's level, and the offset is
                    // set afterwards. Regenerate updates its geometry before openings are cut and
                    // its bounding box is read.
                    cl1 = Ceiling.Create(doc, lstCrvLps_cl, ctype.Id, level.Id);
                    (cl1 as Element).get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(el.abovelevel);
                    doc.Regenerate();

                    // Loops from index 1 onward are inner boundaries, and each one is cut as a
                    // separate opening through the new ceiling.
                    if (acontBoundSegm.Count > 1)
                    {
                        for (int i = 1; i < acontBoundSegm.Count; i++)
                        {
                            CurveArray firstCurveIsland = new CurveArray();
                            foreach (BoundarySegment bs in acontBoundSegm[i])
                            {
                                firstCurveIsland.Append(bs.GetCurve());
                            }
                            (cl1 as Element).Document.Create.NewOpening(cl1, firstCurveIsland, true);
                        }

                    }

                    // The signature is completed with the new ceiling's values, so the next run
                    // compares against the state this run produced.
                    CeilingString = CeilingString + (cl1 as Element).get_Parameter(BuiltInParameter.FLOOR_HEIGHTABOVELEVEL_PARAM).AsDouble().ToString();
                    CeilingString = CeilingString + ((cl1 as Element).get_BoundingBox(null).Min + (cl1 as Element).get_BoundingBox(null).Max).ToString();

                    // Both branches write a fresh Entity, replacing any stored signature. The else
                    // branch also registers the schema when Lookup returns null.
                    if (CheckStorageExists(room_cl as Element, schemaGuid))
                    {
                        Guid gui0 = new Guid(schemaGuid);
                        Schema schema = Schema.Lookup(gui0);
                        Entity entity = new Entity(schema);
                        entity.Set(schema.GetField("CeilingInfo"), CeilingString);
                        (room_cl as Element).SetEntity(entity);
                    }
                    else
                    {
                        Schema schema = Schema.Lookup(new Guid(schemaGuid));
                        if (schema == null)
                        {
                            SchemaBuilder schemaBuilder = new SchemaBuilder(new Guid(schemaGuid));
                            schemaBuilder.SetReadAccessLevel(AccessLevel.Public);
                            FieldBuilder fieldBuilder = schemaBuilder.AddSimpleField("CeilingInfo", typeof(string));
                            schemaBuilder.SetSchemaName("CeilingStorage");

                            schema = schemaBuilder.Finish();
                        }

                        Entity entity = new Entity(schema);
                        entity.Set<string>(schema.GetField("CeilingInfo"), CeilingString);
                        (room_cl as Element).SetEntity(entity);
                    }
                    CeilingString = "";
                    // Committing with failOpt lets MyPreProcessor handle any failures raised by
                    // the deletion, creation or openings.
                    T.Commit(failOpt);

                }
                catch
                {
                    // A failed room is recorded by name and rolled back, and the loop continues
                    // with the next room.
                    message_er = message_er + "Возникли ошибки в ходе обновления контуров потолка в помещении " + (room_cl as Element).Name + "\n";
                    if (T != null)
                        T.RollBack();
                }

            }
            // The temporary view is removed in its own transaction before the group is
            // assimilated, so it is part of the same single undo step.
            Transaction T2 = new Transaction(doc, "Delete temporary 3d View");
            T2.Start();
            doc.Delete((view3D_tmp as Element).Id);
            T2.Commit();
            TG.Assimilate();
            stopWatch.Stop();
            // Elapsed seconds are followed by the accumulated per-room error lines, which are
            // empty when every room succeeded.
            TaskDialog.Show("Обновление контуров потолков", "Затрачено времени: " +
            System.Convert.ToString(stopWatch.Elapsed.TotalSeconds) + " с." + "\n" + message_er
            );
            return Result.Succeeded;

        }
        /// <summary>
        /// Returns true only when the element carries an entity of this schema. Any exception,
        /// including one from a schema that is not registered, gives false.
        /// </summary>
        bool CheckStorageExists(Element elem, String schemaGuid)
        {
            Guid gui0 = new Guid(schemaGuid);
            try
            {
                Schema schema = Schema.Lookup(gui0);
                Entity entity = elem.GetEntity(schema);
                if (entity.Schema != null) return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// If the transaction name contains "Update ceiling in room", warnings are deleted one by
        /// one, and the first error clears all warnings and forces a rollback. For any other
        /// transaction name all warnings are deleted and processing continues. An empty failure
        /// list continues unchanged.
        /// </summary>
        public class MyPreProcessor : IFailuresPreprocessor
        {
            FailureProcessingResult IFailuresPreprocessor.PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                string transactionName = failuresAccessor.GetTransactionName();
                IList<FailureMessageAccessor> FMA = failuresAccessor.GetFailureMessages();
                if (FMA.Count == 0) return FailureProcessingResult.Continue;
                if (transactionName.Contains("Update ceiling in room"))
                {
                    // Обработка ошибок заполнения помещения ( если не может построить потолок)
                    foreach (FailureMessageAccessor fma in FMA)
                    {
                        FailureSeverity fseverity = fma.GetSeverity();
                        if (fseverity == FailureSeverity.Error)
                        {
                            failuresAccessor.DeleteAllWarnings();
                            return FailureProcessingResult.ProceedWithRollBack;
                        }
                        else
                        {
                            failuresAccessor.DeleteWarning(fma);
                        }
                    }
                }
                else
                {
                    // Если с другими трансакциями ошибка, скажем рабочая плоскость, то удалим все ошибки, чтобы работа продолжилась 
                    foreach (FailureMessageAccessor fma in FMA)
                    {
                        failuresAccessor.DeleteAllWarnings();
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }
    }
}
