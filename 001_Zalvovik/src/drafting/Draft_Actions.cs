/*
 * Builds a cross-section sketch for each floor type and fills the floor parameters used by a floor
 * schedule, all inside one Revit transaction group. MainAction removes sketch views that are not
 * blocked, redraws a drafting view per floor type from its compound layers as filled regions with
 * outlines and optional dimensions, saves each view as a project image and links that image to the
 * type. It then calls inRoomsNew, which probes upward from each floor's top face into room solids,
 * or inRooms, which casts rays down from room centres, to record which rooms each floor lies in.
 * Both searches finish floors through the same helpers, which mark non-structural floors as finish
 * elements, copy the computed area and copy the type's number and composition text. The progress
 * counter and the blocked floor names live on the shared DraftMainClass, and error text from the
 * inRooms path collects in the exp field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using DocumentFormat.OpenXml.EMMA;

namespace drafting
{
    /// <summary>
    /// Holds the whole workflow; an instance carries only the exp field, and most helpers are
    /// static and take the document explicitly.
    /// </summary>
    public class Draft_Actions
    {

        /// <summary>
        /// Instance text parameter that MarkNonStructuralFloorAsFinishElement sets to YesValue on
        /// non-structural floors.
        /// </summary>
        private const string FinishElementParameterName = "Th_Элемент отделки";
        /// <summary>
        /// Instance parameter that receives the floor's computed host area in
        /// SetFloorFinishAreaParameter.
        /// </summary>
        private const string FinishAreaParameterName = "Th_Площадь элемента отделки";
        /// <summary>
        /// Instance copy of the type's selected mark parameter, written by
        /// FillFloorScheduleInstanceParameters so a schedule can show it per floor.
        /// </summary>
        private const string FloorScheduleNumberParameterName = "Th_Номер пола для экспликации";
        /// <summary>
        /// Instance copy of the type's Th_Состав пола text, which GetSostavPola produces.
        /// </summary>
        private const string FloorScheduleCompositionParameterName = "Th_Состав пола для экспликации";
        /// <summary>
        /// Shared parameter that EnsureFloorScheduleFlagBinding binds to floors; FindDefinition
        /// looks for this name among existing bindings first.
        /// </summary>
        private const string StairFinishFlagParameterName = "Th_Служит отделкой лестницы";
        /// <summary>
        /// Key that FindDefinition uses when no existing binding carries the name above.
        /// </summary>
        private static readonly Guid StairFinishFlagParameterGuid = new Guid("c9a3df04-4fc9-45a0-9a79-e6b688fab9e7");
        private const string YesValue = "Да";
        /// <summary>
        /// Height of the upward probe from a floor's top face; CreateRoomProbeCurve converts it to
        /// feet, 100 / 304.8 ≈ 0.328 ft.
        /// </summary>
        private const double RoomProbeHeightMm = 100;

        /// <summary>
        /// Runs the whole export. Every id in usedFloortypeList is expected to be a FloorType with
        /// a compound structure and a Th_Состав пола parameter. The run ends by showing the elapsed
        /// seconds and the collected messages.
        /// </summary>
        public void MainAction(ExternalCommandData commandData, DraftMainClass Draft_MainClasses, Core.Progress.OperationProgressViewModel progress = null)
        {
            UIApplication uiApp = commandData.Application; // Получаем UIApplication
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;
            // All four outline curves of every layer use this projection style of the chosen line
            // style category.
            GraphicsStyle myMaterial = Draft_MainClasses.SelectedLinestyle.cat.GetGraphicsStyle(GraphicsStyleType.Projection); 


            // White projection colour, applied to the short marker lines DC5 and DC6 at the layer
            // edges.
            OverrideGraphicSettings ogs = new OverrideGraphicSettings();
            ogs.SetProjectionLineColor(new Color(255, 255, 255));

            // Assimilate later merges every transaction committed below into one undo step that
            // carries this group's name.
            using (TransactionGroup tg = new TransactionGroup(doc, "Создание экспликации полов"))
            {
                tg.Start();

                System.Diagnostics.Stopwatch sw = new System.Diagnostics.Stopwatch();
                sw.Start();

                // Runs before PurgeUnblockedViews so that, when the sketch view type has to be
                // created, its own transaction starts while no other transaction is open; the
                // purge's repeated calls then only find the existing type.
                var FRegCategory = GetViewForDraftingsId(doc);
                // Deletes sketch views that lack the Th_Blocked flag and fills blockedFloors with
                // the names of the views it keeps.
                PurgeUnblockedViews(doc, Draft_MainClasses);


                Transaction transaction1 = new Transaction(doc, "First transaction");

                transaction1.Start();
                // Needs the open transaction, because it can change parameter bindings.
                EnsureFloorScheduleFlagBinding(doc);
                //Удаляем ранее созданные типы штриховок и изображения.
                List<ElementId> elementsToDelete = new List<ElementId>();
                // Removes fill region types left by earlier runs. Deleting a type also deletes the
                // regions that use it, which is why PurgeUnblockedViews moved the regions of kept
                // views to blocked_ types first.
                foreach (FilledRegionType f in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)))
                {
                    if (f.Name.StartsWith("draft_")) elementsToDelete.Add(f.Id);
                }
                // Image views whose names contain draft_ are queued for deletion as well.
                foreach (ImageView iv in new FilteredElementCollector(doc).OfClass(typeof(ImageView)))
                {
                    if (iv.Name.Contains("draft_"))
                        elementsToDelete.Add(iv.Id);
                }
                foreach (ElementId id in elementsToDelete)
                {
                    // A failed delete is ignored, so one element that cannot be removed does not
                    // stop the rest of the cleanup.
                    try { doc.Delete(id); } catch { }
                }
                // Names of the draft_ fill region types that exist in this run. It is seeded with
                // the by-category name, so layers without a material look that type up instead of
                // creating another.
                List<string> SostavArray = new List<string>();
                // Ids of the views made active for export; they are closed after the loop.
                List<ElementId> UpdateViewport = new List<ElementId>();
                // Local message text. It hides the exp field, which is appended at the end.
                string exp = "";
                // Running number for marks when SortFloors is on, assigned in the order of
                // usedFloortypeList.
                int NumerationCounter = 1;

                Draft_Post2019 draft_Post2019 = new Draft_Post2019();
                // Fallback fill pattern for layers without a material, or whose material has an
                // unusable cut pattern.
                ElementId byCategoryPatternId = draft_Post2019.Create_FRT_ByCategory(doc);
                SostavArray.Add("draft_По категории");

                
                // Committed before the loop, so each floor type runs in its own restarted
                // transaction.
                transaction1.Commit();
                // prBarCounter is also used by the room search later, so the progress value keeps
                // counting across both stages.
                foreach (ElementId id in Draft_MainClasses.usedFloortypeList)
                {
                    Draft_MainClasses.prBarCounter++;
                    // The same Transaction object is restarted here and again after the export
                    // step; Revit allows a finished transaction to be started again.
                    transaction1.Start();

                    FloorType floorType1 = doc.GetElement(id) as FloorType;
                    UpdateProgress(
                        progress,
                        Draft_MainClasses.prBarCounter,
                        "Создание эскизов",
                        floorType1 != null
                            ? "Обработка типа пола: " + floorType1.Name
                            : "Обработка типа пола");

                    // Stores the numbered layer list on the type. FloorNameSourse picks the
                    // variant: material name, raw material name or physical description.
                    floorType1.LookupParameter("Th_Состав пола").Set(new Draft_Actions().GetSostavPola(doc, id, Draft_MainClasses.FloorNameSourse, Draft_MainClasses));

                    //Создаем новый чертежный вид
                    ViewDrafting viewDrafting = new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)).FirstOrDefault() as ViewDrafting;


                    // Floor types whose sketch view was kept as blocked are not redrawn. Their
                    // existing view is found by name below and is only exported again.
                    if (!Draft_MainClasses.blockedFloors.Contains(doc.GetElement(id).Name))
                    {
                        // The new view uses the sketch view type, so a later PurgeUnblockedViews
                        // recognises it by type id.
                        viewDrafting = ViewDrafting.Create(doc, FRegCategory);
                        
                        // The view takes the floor type's name. The blocked-view lookup and the
                        // image lookup both depend on this name match.
                        viewDrafting.Name = (doc.GetElement(id)).Name;
                        viewDrafting.Scale = Draft_MainClasses.Scale;
                        // Y of the next layer's top edge; it moves down by the thickness of each
                        // layer that is drawn.
                        double differenceY = 0;
                        // Counts consecutive small dimensions, so that each one's leader is pushed
                        // a further step left.
                        int dimCounter = 0;

                        foreach (CompoundStructureLayer layer in((HostObjAttributes)floorType1).GetCompoundStructure()
                            .GetLayers())
                        {
                            // A layer of zero width or below the short-curve tolerance cannot form
                            // valid lines, so it is reported and skipped without moving
                            // differenceY.
                            if (layer.Width == 0 | layer.Width < uiApp.Application.ShortCurveTolerance)
                            {
                                exp = exp + "Слой №" + (layer.LayerId + 1) + " в типе пола " + floorType1.Name + " имеет слишком маленькое значение толщины. Он не отображен на чертеже." + Environment.NewLine;
                            }
                            else
                            {
                                // Defaults for a layer without a material: the By category key and
                                // the fallback pattern.
                                string id2 = "По категории";
                                ElementId layerPatternId = byCategoryPatternId;
                                if (doc.GetElement(layer.MaterialId) is Material material)
                                {
                                    // The material id string becomes the fill type key, so each
                                    // material gets one draft_ type that all floor types share.
                                    id2 = material.Id.ToString();
                                    ElementId patternId = draft_Post2019.MatCutPattern(material);
                                    // An invalid cut pattern is only reported here;
                                    // GetSafeFilledRegionPatternId below picks the pattern
                                    // actually used.
                                    if (!draft_Post2019.IsValidFilledRegionPatternId(doc, patternId))
                                    {
                                        exp = exp + "Материал \"" + material.Name + "\" в типе пола " + floorType1.Name + " имеет некорректную штриховку разреза. Использована штриховка по категории." + Environment.NewLine;
                                    }

                                    // Uses the material's pattern when it is valid, otherwise the
                                    // by-category fallback.
                                    layerPatternId = draft_Post2019.GetSafeFilledRegionPatternId(doc, patternId, byCategoryPatternId);
                                }

                                // Name key that is checked against SostavArray to choose between
                                // reusing a fill type and creating one.
                                var prefgeom = "draft_" + id2;
                                ElementId Elid2 = null;
                                if (SostavArray.Contains(prefgeom))
                                {

                                    // Finds the existing type by exact name; if several types
                                    // match, the last one wins.
                                    foreach (FilledRegionType f in new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)))
                                    {
                                        if (f.Name == prefgeom) Elid2 = f.Id;
                                    }
                                }
                                else
                                {
                                    // Created once per key in this run. Its name goes into
                                    // SostavArray, so later layers with the same key take the
                                    // lookup branch.
                                    FilledRegionType filledRegionType = draft_Post2019.CreatNewFilledRegion(layerPatternId, doc, id2);
                                    SostavArray.Add(filledRegionType.Name);
                                    Elid2 = filledRegionType.Id;
                                }


                                //создаем элементы
                                double width = -1 * layer.Width;
                                // Width of the rectangle along X in feet, the same for every
                                // layer. The marker line on the right is placed relative to it.
                                double num = 0.9842517;
                                // Corners run from the top-left to the top-right, then down.
                                // Because width is negative, p2 and p3 lie below p0 and p1.
                                // Example: layers of 0.1 ft and then 0.2 ft give rectangles from Y
                                // 0 to -0.1 and from -0.1 to -0.3.
                                XYZ p0 = new XYZ(0.0, differenceY, 0.0);
                                XYZ p1 = new XYZ(num, differenceY, 0.0);
                                XYZ p2 = new XYZ(num, differenceY + width, 0.0);
                                XYZ p3 = new XYZ(0.0, differenceY + width, 0.0);
                                List<Curve> filledRegionCurveLoop = new List<Curve>
                            {
                                Line.CreateBound(p0, p1),
                                Line.CreateBound(p1, p2),
                                Line.CreateBound(p2, p3),
                                Line.CreateBound(p3, p0)
                            };
                                // FilledRegion.Create needs a closed loop; each of the four lines
                                // above ends where the next one starts.
                                IList<CurveLoop> filledRegionCurveLoopList =
                                    new List<CurveLoop> { CurveLoop.Create(filledRegionCurveLoop) };

                                FilledRegion filledRegion =
                                    FilledRegion.Create(doc, Elid2, viewDrafting.Id, filledRegionCurveLoopList);
                                // Vertical line just left of the rectangle that spans this layer;
                                // it serves as the dimension line.
                                Line dimensionLine = Line.CreateBound(new XYZ(-0.09842516999999999, differenceY, 0.0),
                                    new XYZ(-0.09842516999999999, differenceY + width, 0.0));
                                // Holds only the top and bottom edge references, so the dimension
                                // measures the layer's thickness.
                                ReferenceArray referenceArray = new ReferenceArray();
                                // These curves repeat the rectangle edges as detail lines. curve
                                // is the top edge and curve2 the bottom edge; their references
                                // feed the dimension.
                                Curve curve = Line.CreateBound(p0, p1);
                                Curve curve2 = Line.CreateBound(p3, p2);
                                Curve curve3 = Line.CreateBound(p0, p3);
                                Curve curve4 = Line.CreateBound(p1, p2);
                                // The detail curves draw the outline in the selected line style,
                                // separate from the filled region's own boundary.
                                DetailCurve DC1 = doc.Create.NewDetailCurve(viewDrafting, curve);
                                DetailCurve DC2 = doc.Create.NewDetailCurve(viewDrafting, curve2);
                                DetailCurve DC3 = doc.Create.NewDetailCurve(viewDrafting, curve3);
                                DetailCurve DC4 = doc.Create.NewDetailCurve(viewDrafting, curve4);

                                DC1.LineStyle = myMaterial;
                                DC2.LineStyle = myMaterial;
                                DC3.LineStyle = myMaterial;
                                DC4.LineStyle = myMaterial;
                                referenceArray.Append(DC1.GeometryCurve.Reference);
                                referenceArray.Append(DC2.GeometryCurve.Reference);
                                if (Draft_MainClasses.CreateDimensions)
                                {
                                    Dimension dimension1 = doc.Create.NewDimension(viewDrafting, dimensionLine,
                                    referenceArray, Draft_MainClasses.SelectedDimstyle.DType);
                                    // Value is nullable. It is null for multi-segment dimensions,
                                    // and the comparison below is then false.
                                    double? valueNullable = dimension1.Value;
                                    double valueBuff = 0.07;
                                    // A dimension under 0.07 ft has its leader moved left, and
                                    // each consecutive small one moves one step further. Example:
                                    // three thin layers in a row put leaders at X -0.19685, then
                                    // about -0.29528, then about -0.39370; a thicker layer resets
                                    // the counter.
                                    if (valueNullable < valueBuff & valueNullable != null)
                                    {
                                        dimension1.LeaderEndPosition =
                                          new XYZ(-0.19685033999999998-dimCounter * 3.280839 *0.03, differenceY, 0.0);
                                        dimCounter++;
                                    }
                                    else dimCounter = 0;
                                }
                                else
                                {
                                    // Without dimensions, a short line is still drawn left of the
                                    // rectangle at each layer's top and overridden to white.
                                    DetailCurve DC5 = doc.Create.NewDetailCurve(viewDrafting,
                                        Line.CreateBound(new XYZ(-0.19685033999999998, differenceY, 0.0),
                                            new XYZ(-0.200131179, differenceY, 0.0)));
                                    viewDrafting.SetElementOverrides(DC5.Id, ogs);
                                }
                                // A matching short white line to the right of the rectangle is
                                // drawn for every layer, with or without dimensions.
                                Line levelLine = Line.CreateBound(new XYZ(num + 0.19685033999999998, differenceY, 0.0),
                                    new XYZ(num + 0.200131179, differenceY, 0.0));
                                DetailCurve DC6 = doc.Create.NewDetailCurve(viewDrafting, levelLine);
                                viewDrafting.SetElementOverrides(DC6.Id, ogs);

                                // Steps down by the thickness just drawn.
                                differenceY += width;

                            }


                        }

                    }
                    else
                    {
                        // For a blocked type, reuses the kept view whose name equals the floor
                        // type name. If none matches, the first drafting view found earlier stays
                        // selected.
                        foreach (ViewDrafting f in new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)))
                        {
                            if (f.Name == doc.GetElement(id).Name)
                            {
                                viewDrafting = f;
                                break;
                            }
                        }
                    }

                    // Committed before switching views, because Revit does not allow the active
                    // view to change while a transaction is open.
                    transaction1.Commit();

                    // The image export below renders the current view, so the sketch has to be
                    // active.
                    uiDoc.ActiveView = viewDrafting;

                    //Экспортируем изображения

                    transaction1.Start();

                    // Removes duplicate-value warnings raised in this transaction, such as those
                    // from the mark values set below.
                    if (Draft_MainClasses.SuppresDuplicateWarnings)
                    {
                        FailureHandlingOptions failOpt = transaction1.GetFailureHandlingOptions();

                        // Create our Preprocessor for warnings 
                        IFailuresPreprocessor preproccesor = new DuplicateMarkSwallower();
                        failOpt.SetFailuresPreprocessor(preproccesor);
                        transaction1.SetFailureHandlingOptions(failOpt);
                    }

                    // Thin lines is a global display setting. It is turned off for the export and
                    // restored afterwards.
                    var temp = ThinLinesOptions.AreThinLinesEnabled;
                    ThinLinesOptions.AreThinLinesEnabled = false;

                    ImageExportOptions options = new ImageExportOptions();
                    // Pixel size comes from the user setting; resolution is fixed at 300 DPI.
                    options.PixelSize = Draft_MainClasses.ImageSize;
                    options.ImageResolution = ImageResolution.DPI_300;
                    // Name of the saved image. It is later matched against ImageType names as
                    // draft_ plus the floor type name.
                    options.ViewName = "draft_" + viewDrafting.Name;

                    // Adds the exported picture to the project as an image.
                    doc.SaveToProjectAsImage(options);

                    ThinLinesOptions.AreThinLinesEnabled = temp;

                    // Records the active view so it can be closed after all exports.
                    UpdateViewport.Add((uiDoc.ActiveView).Id);

                    // Links the type's image parameter to the image named draft_ plus the floor
                    // type name; if no image matches, the parameter is left as it was.
                    foreach (ImageType f in new FilteredElementCollector(doc).OfClass(typeof(ImageType)))
                    {
                        if ("draft_" + floorType1.Name == f.Name)
                        {
                            floorType1.LookupParameter(Draft_MainClasses.selectedImageParameter).Set(f.Id);
                            break;
                        }
                    }

                    // Example: Prefix P- gives P-1, P-2 and so on in loop order; blocked types are
                    // numbered too.
                    if (Draft_MainClasses.SortFloors)
                    {
                        floorType1.LookupParameter(Draft_MainClasses.selectedMarkParameter).Set(Draft_MainClasses.Prefix + NumerationCounter.ToString());
                        NumerationCounter++;
                    }

                    transaction1.Commit();
                }

                //Закрываем просмотренный чертежный вид, чтобы можно было удалить ожидающие видовые экраны
                foreach (var id in UpdateViewport)
                {
                    // Every exported view still open in the UI is closed by matching its view id.
                    var openViews = uiDoc.GetOpenUIViews();
                    foreach (var view in openViews)
                    {
                        if (view.ViewId == id)
                            view.Close();
                    }


                }
                // GetAllFloors selects the face-probing search; otherwise the ray search from room
                // centres runs.
                if (Draft_MainClasses.GetAllFloors) inRoomsNew(doc, Draft_MainClasses, progress);
                else inRooms(doc, Draft_MainClasses, progress);
                // Adds the errors that FindRoomsSimple collected in the exp field to this run's
                // messages.
                exp += this.exp;
                // Merges all committed transactions into one undo step.
                tg.Assimilate();
                sw.Stop();

            
                new Core.ShowResult().Show("Данные для экспликации полов получены!" + Environment.NewLine + "Затрачено времени " + Convert.ToString(sw.Elapsed.TotalSeconds) + " сек.", exp);

            } 
        }


        /// <summary>
        /// Face-probing room search. It builds the list of distinct filter values, writes a trace
        /// header and runs FindRoomsHard once per value, with one geometry calculator and one
        /// random generator shared across passes. Unlike inRooms it opens no transaction;
        /// FindRoomsHard commits its own transaction for each floor group.
        /// </summary>
        public void inRoomsNew(Document doc, DraftMainClass Draft_MainClasses, Core.Progress.OperationProgressViewModel progress = null)
        {
            SpatialElementGeometryCalculator calculator = new SpatialElementGeometryCalculator(doc);
            Random rnd = new Random();

            #region фильтр отделочных полов
            List<string> listFilterValues = new List<string>(); //пустой список фильтра пола


            // Collects the distinct non-null string values of the filter parameter over all
            // floors; floors without the parameter are skipped. Example: values A, B, A and null
            // give the list A, B.
            if (Draft_MainClasses.FilterFloors)
            {
                foreach (Element floor in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_Floors)
                             .OfClass(typeof(Floor)))
                {
                    if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter) == null) continue;

                    if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter).AsString() == null) continue;
                    if (!listFilterValues.Contains(floor.LookupParameter(Draft_MainClasses.selectedFilterParameter).AsString()))
                        listFilterValues.Add(floor.LookupParameter(Draft_MainClasses.selectedFilterParameter).AsString());
                }
            }

            #endregion

            StartFloorRoomTrace(doc, Draft_MainClasses, listFilterValues);

            // With filtering off, or with no floor carrying a value, a single pass runs with index
            // 0. The searches apply no value check when there are no values.
            if (listFilterValues.Any())
            {
                for (int i = 0; i < listFilterValues.Count(); i++)
                {
                    FindRoomsHard(doc, Draft_MainClasses, calculator, rnd, listFilterValues, i, progress);

                }
            }
            else FindRoomsHard(doc, Draft_MainClasses, calculator, rnd, listFilterValues, 0, progress);
        }
        /// <summary>
        /// Handles filter value index f on every level. It groups matching floors by type name,
        /// samples points on each floor's top face, finds rooms whose solid holds a short upward
        /// probe from those points, and writes the room list to each floor of the group. Rooms are
        /// matched only on the floor's own level.
        /// </summary>
        private static void FindRoomsHard(Document doc, DraftMainClass Draft_MainClasses, SpatialElementGeometryCalculator calculator, Random rnd, List<string> listFilterValues, int f, Core.Progress.OperationProgressViewModel progress = null)
        {
            StringBuilder trace = new StringBuilder();
            trace.AppendLine("FindRoomsHard");
            trace.AppendLine("  FilterIndex: " + f);
            // Index 0 with an empty list is a valid call; the value is logged only when it exists.
            if (listFilterValues.Any() && f >= 0 && f < listFilterValues.Count)
            {
                trace.AppendLine("  FilterValue: " + listFilterValues[f]);
            }

            foreach (Level level in new FilteredElementCollector(doc).OfClass(typeof(Level)))
            {
                ElementLevelFilter levelFilter = new ElementLevelFilter(level.Id);
                List<Room> rooms = new List<Room>();

                // Rooms without a location or area, or in a phase other than the configured one,
                // are left out. An exception on a room only skips that room.
                foreach (Room room in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WherePasses(levelFilter))
                {
                    try
                    {
                        if (room == null) continue;
                        if (room.Location == null) continue;
                        if (room.Area.Equals(0)) continue;
                        
                        if (room.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename) continue;
                        rooms.Add(room);
                    }
                    catch { }
                }


                trace.AppendLine("Level: " + level.Name + ", Id=" + FormatElementIdValue(level.Id) + ", Rooms=" + rooms.Count);

                FilteredElementCollector floorCollector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Floors)
                    .OfClass(typeof(Floor))
                    .WherePasses(levelFilter);

                List<FloorTypeList> floorList = new List<FloorTypeList>();

                foreach (Element floor in floorCollector)
                {
                    try
                    {
                        // Floors whose creation phase differs from the configured phase name are
                        // skipped; an exception skips the floor.
                        if (floor.get_Parameter(BuiltInParameter.PHASE_CREATED).AsValueString() != Zalvovik.Settings.Default.phasename) continue;
                        if (Draft_MainClasses.FilterFloors)
                        {
                            if (listFilterValues.Any())
                            {
                                if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter) == null) continue;
                                if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter).AsString() == null) continue;
                                // With filtering on and values present, only floors whose value
                                // equals this pass's value remain.
                                if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter).AsString() != listFilterValues[f]) continue;
                            }
                        }
                        // Groups floors by Name, so all floors of the same type on this level
                        // share one room list.
                        if (floorList.Exists(t => t.Name == floor.Name))
                            floorList.First(t => t.Name == floor.Name).Floors.Add(floor);
                        else floorList.Add(new FloorTypeList { Name = floor.Name, Floors = new List<Element> { floor } }
                            );
                    }
                    catch { }
                }

                trace.AppendLine("  Floor type groups: " + floorList.Count);

                string exp = "";

                foreach (FloorTypeList floor1 in floorList)
                {
                    trace.AppendLine("  FloorType: " + floor1.Name + ", FloorCount=" + floor1.Floors.Count);
                    foreach (Element floor in floor1.Floors)
                    {
                        Draft_MainClasses.prBarCounter++;
                        UpdateProgress(progress, Draft_MainClasses.prBarCounter, "Расчет помещений", "Проверка пола: " + floor.Name);
                        Options opt = new Options
                        {
                            ComputeReferences = true
                        };
                        //проверяем существование геометрии у пола
                        GeometryObject geometryObject = floor.get_Geometry(opt).FirstOrDefault();
                        // Only the first geometry object is examined; a floor whose first object
                        // is not a solid is logged and skipped.
                        if (geometryObject is not Solid floorSolid)
                        {
                            trace.AppendLine("    Floor skipped: Id=" + FormatElementIdValue(floor.Id) + ", reason=solid null");
                            continue;
                        }


                        // находим верхнюю грань пола
                        Face upperFace = null;
                        // The top face is the one whose UV-box midpoint evaluates to the highest
                        // Z.
                        double maxZ = double.NegativeInfinity;

                        foreach (Face face in floorSolid.Faces)
                        {
                            XYZ pointOnFace = face.Evaluate((face.GetBoundingBox().Min + face.GetBoundingBox().Max) / 2);

                            if (pointOnFace.Z > maxZ)
                            {
                                maxZ = pointOnFace.Z;
                                upperFace = face;
                            }
                        }

                        if (upperFace == null)
                        {
                            trace.AppendLine("    Floor skipped: Id=" + FormatElementIdValue(floor.Id) + ", reason=upper face not found");
                            continue;
                        }

                        UV uvMin = upperFace.GetBoundingBox().Min;
                        UV uvMax = upperFace.GetBoundingBox().Max;
                        // Divides the UV bounds into a 50 by 50 grid for random sampling.
                        double uIncrement = (uvMax.U - uvMin.U) / 50.0;
                        double vIncrement = (uvMax.V - uvMin.V) / 50.0;
                        List<XYZ> intersectionPTs = new List<XYZ>();

                        // Up to 50 tries. The first sample is at the UV centre and the rest at
                        // random grid nodes. Sampling stops once 4 points pass.
                        for (int i = 0; i < 50; i++)
                        {
                            XYZ testPt = null;

                            if (i == 0)
                                testPt = upperFace.Evaluate((upperFace.GetBoundingBox().Min + upperFace.GetBoundingBox().Max) / 2);
                            else
                            {
                                // Random.Next(1, 50) returns 1 to 49, so samples never land on the
                                // edges of the bounding box.
                                UV testUV = new UV(uvMin.U + (uIncrement * rnd.Next(1, 50)), uvMin.V + (vIncrement * rnd.Next(1, 50)));
                                testPt = upperFace.Evaluate(testUV);
                            }

                            Curve vertLine = Line.CreateBound(testPt, new XYZ(testPt.X, testPt.Y, (testPt.Z + 1.0)));

                            if (upperFace.Intersect(vertLine) == SetComparisonResult.Overlap)
                            {
                                exp += (i.ToString()) + Environment.NewLine;
                                intersectionPTs.Add(testPt);
                            }
                            // Four accepted points end the sampling early.
                            if (intersectionPTs.Count == 4) { break; }
                        }

                        // A floor with no accepted sample adds no rooms, but it stays in its group
                        // and still gets the parameters written below.
                        if (!intersectionPTs.Any())
                        {
                           
                            continue;
                        }

                        trace.AppendLine("    Floor: Id=" + FormatElementIdValue(floor.Id) + ", Name=" + floor.Name + ", ProbePoints=" + intersectionPTs.Count);

                        // Each accepted sample is tested against every room on the level.
                        foreach (XYZ intersectionPT in intersectionPTs)
                        {
                            foreach (Room room in rooms)
                            {
                                // The room solid is calculated again for every pair of sample and
                                // room.
                                Solid roomGeometry = calculator.CalculateSpatialElementGeometry(room).GetGeometry();
                                // The probe starts on the floor's top face and rises
                                // RoomProbeHeightMm, so it has to enter the room volume above that
                                // floor.
                                Curve roomProbe = CreateRoomProbeCurve(intersectionPT);
                                SolidCurveIntersection roomProbeIntersection = roomGeometry.IntersectWithCurve(roomProbe, null);
                                // A null intersection counts as zero segments.
                                int roomProbeSegmentCount = roomProbeIntersection == null ? 0 : roomProbeIntersection.SegmentCount;

                                // Any segment inside the room solid counts as a match.
                                if (roomProbeSegmentCount > 0)
                                {
                                    // Room numbers are kept unique within each floor type group.
                                    bool alreadyMatched = floor1.SpisokPomesheniy.Contains(room.Number);
                                    if (!alreadyMatched)
                                    {
                                        floor1.SpisokPomesheniy.Add(room.Number);
                                    }
                                    trace.AppendLine("      Room " + (alreadyMatched ? "already matched" : "added")
                                        + ": RoomNumber=" + room.Number
                                        + ", RoomName=" + room.Name
                                        + ", RoomId=" + FormatElementIdValue(room.Id)
                                        + ", FloorId=" + FormatElementIdValue(floor.Id)
                                        + ", SegmentCount=" + roomProbeSegmentCount
                                        + ", ProbeStartMm=" + FormatXyzMm(intersectionPT)
                                        + ", ProbeEndMm=" + FormatXyzMm(roomProbe.GetEndPoint(1)));
                                }

                            }
                        }

                    }
                    
                    // в конце цикла по типу пола
                    // экспортируем в параметры
                    if (!floor1.SpisokPomesheniy.Any())
                    {
                        // No room was found for the whole group: each floor gets an empty room
                        // list but still receives the finish flag, the area and the schedule
                        // values.
                        trace.AppendLine("  FloorType result: " + floor1.Name + ", rooms=<empty>");
                        // One transaction per floor group, since Revit needs one for parameter
                        // changes.
                        Transaction transaction2 = new Transaction(doc, "Маркировка отделочных полов");
                        transaction2.Start();
                        // Every floor of the group gets the same treatment.
                        foreach (Element floor in floor1.Floors)
                        {
                            ClearRoomListParameter(floor);
                            MarkNonStructuralFloorAsFinishElement(floor);
                            SetFloorFinishAreaParameter(floor);
                            FillFloorScheduleInstanceParameters(doc, floor, Draft_MainClasses);
                            trace.AppendLine("    Room list cleared: FloorId=" + FormatElementIdValue(floor.Id));
                        }
                        transaction2.Commit();
                    }
                    else
                    {
                        // ParameterValue puts non-numeric numbers before numeric ones; for example
                        // 12, A2, 101 become A2, 12, 101.
                        trace.AppendLine("  FloorType result: " + floor1.Name + ", rooms=" + floor1.ParameterValue);
                        Transaction transaction2 = new Transaction(doc, "Определение принадлежности пола к помещению");
                        transaction2.Start();
                        foreach (Element floor in floor1.Floors)
                        {
                            // Expects each floor to have a Th_В каких помещениях parameter. Every
                            // floor of the group gets the same list.
                            floor.LookupParameter("Th_В каких помещениях").Set(floor1.ParameterValue);
                            MarkNonStructuralFloorAsFinishElement(floor);
                            SetFloorFinishAreaParameter(floor);
                            FillFloorScheduleInstanceParameters(doc, floor, Draft_MainClasses);
                        }
                        transaction2.Commit();
                    }
                }
            }

            // The trace for the whole pass is written once, at the end.
            AppendFloorRoomTrace(trace);
        }
        /// <summary>
        /// Builds the vertical probe line; RoomProbeHeightMm is converted to feet, so 100 mm gives
        /// a line about 0.328 ft above the face point.
        /// </summary>
        private static Curve CreateRoomProbeCurve(XYZ facePoint)
        {
            double probeHeightFeet = RoomProbeHeightMm / 304.8;
            return Line.CreateBound(
                facePoint,
                facePoint + XYZ.BasisZ.Multiply(probeHeightFeet));
        }
        /// <summary>
        /// True when at least one segment of the curve lies inside the solid; a null curve or solid
        /// gives false.
        /// </summary>
        public static bool IsCurveInsideSolid(Curve curve, Solid solid)
        {
            if (curve == null || solid == null) return false;
            SolidCurveIntersection intersection = solid.IntersectWithCurve(curve, null);
            return intersection != null && intersection.SegmentCount > 0;
        }
        /// <summary>
        /// Writes a header to the room trace log with the time, document title, phase, probe height
        /// and filter setup.
        /// </summary>
        private static void StartFloorRoomTrace(Document doc, DraftMainClass Draft_MainClasses, List<string> listFilterValues)
        {
            StringBuilder trace = new StringBuilder();
            trace.AppendLine();
            trace.AppendLine("============================================================");
            trace.AppendLine("Floors_Draft room trace started: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            trace.AppendLine("Document: " + (doc == null ? "<null>" : doc.Title));
            trace.AppendLine("Phase: " + Zalvovik.Settings.Default.phasename);
            trace.AppendLine("ProbeHeightMm: " + RoomProbeHeightMm.ToString("F0", CultureInfo.InvariantCulture));
            trace.AppendLine("FilterFloors: " + Draft_MainClasses.FilterFloors);
            trace.AppendLine("SelectedFilterParameter: " + (Draft_MainClasses.selectedFilterParameter ?? "<null>"));
            trace.AppendLine("FilterValues: " + (listFilterValues.Any() ? string.Join("; ", listFilterValues) : "<empty>"));
            trace.AppendLine("Coordinates are written in millimeters.");
            AppendFloorRoomTrace(trace);
        }

        /// <summary>
        /// A null or empty builder is not logged.
        /// </summary>
        private static void AppendFloorRoomTrace(StringBuilder trace)
        {
            if (trace == null || trace.Length == 0) return;
            Core.Diagnostics.PluginLog.Append(
                "FloorsDraft_room_trace",
                trace.ToString(),
                false);
        }

        /// <summary>
        /// Invariant culture keeps ids free of locale formatting.
        /// </summary>
        private static string FormatElementIdValue(ElementId id)
        {
            return id.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Converts feet to millimetres with one decimal; for example (1, 2, 0) ft becomes (304.8,
        /// 609.6, 0.0).
        /// </summary>
        private static string FormatXyzMm(XYZ point)
        {
            if (point == null)
                return "<null>";

            return "("
                + (point.X * 304.8).ToString("F1", CultureInfo.InvariantCulture) + ", "
                + (point.Y * 304.8).ToString("F1", CultureInfo.InvariantCulture) + ", "
                + (point.Z * 304.8).ToString("F1", CultureInfo.InvariantCulture)
                + ")";
        }

        /// <summary>
        /// Ray-based room search inside a single transaction. It makes sure the parameter binding
        /// exists, creates a temporary perspective 3D view for ReferenceIntersector, runs
        /// FindRoomsSimple once per filter value and deletes the view before committing.
        /// </summary>
        public void inRooms(Document doc, DraftMainClass Draft_MainClasses, Core.Progress.OperationProgressViewModel progress = null)
        {
            Transaction transaction2 = new Transaction(doc, "Определение принадлежности пола к помещению");
            transaction2.Start();
            EnsureFloorScheduleFlagBinding(doc);



            //3Д вид для поиска
            ElementId id = (new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType))).FirstElementId();

            // Prefers the first 3D view family type; if none exists, the first view family type of
            // any kind stays selected.
            foreach (ViewFamilyType f in new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType)))
            {
                if (f.ViewFamily == ViewFamily.ThreeDimensional)
                {
                    id = f.Id;
                    break;
                }
            }

            // Temporary view, created inside the transaction and deleted at the end.
            View3D deleteV3 = View3D.CreatePerspective(doc, id);

            #region фильтр отделочных полов
            List<string> listFilterValues = new List<string>(); //пустой список фильтра пола

            
            // Collects distinct filter values the same way as inRoomsNew.
            if (Draft_MainClasses.FilterFloors)
            {
                foreach (Element floor in new FilteredElementCollector(doc)
                             .OfCategory(BuiltInCategory.OST_Floors)
                             .OfClass(typeof(Floor)))
                {
                    if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter) == null) continue;

                    if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter).AsString() == null) continue;
                    if (!listFilterValues.Contains(floor.LookupParameter(Draft_MainClasses.selectedFilterParameter).AsString()))
                        listFilterValues.Add(floor.LookupParameter(Draft_MainClasses.selectedFilterParameter).AsString());
                }
            }

            #endregion

            if (listFilterValues.Any())
            {
                for (int i = 0; i < listFilterValues.Count(); i++)
                {
                    FindRoomsSimple(doc, Draft_MainClasses, deleteV3, listFilterValues, i, progress);

                }
            }
            else FindRoomsSimple(doc, Draft_MainClasses, deleteV3, listFilterValues, 0, progress);
            doc.Delete(deleteV3.Id);
            transaction2.Commit();
            
        }



        /// <summary>
        /// Handles each level. It casts a ray straight down from each room's centre point, raised
        /// halfway up the room, and takes the nearest floor face. It records which floor type was
        /// hit, builds a sorted room list per floor name and writes it to this level's floors. It
        /// can also write floor areas back to rooms. Errors for a room are added to the exp field.
        /// </summary>
        private void FindRoomsSimple(Document doc, DraftMainClass Draft_MainClasses, View3D deleteV3, List<string> listFilterValues, int f, Core.Progress.OperationProgressViewModel progress = null)
        {
            foreach (Level level in new FilteredElementCollector(doc).OfClass(typeof(Level)))
            {
                ElementLevelFilter levelFilter = new ElementLevelFilter(level.Id);
                List<Room> rooms = new List<Room>();

                foreach (Room room in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).WherePasses(levelFilter))
                {
                    try
                    {
                        if (room == null) continue;
                        if (room.Location == null) continue;
                        if (room.Area.Equals(0)) continue;
                        
                        if (room.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename) continue;
                        rooms.Add(room);
                    }
                    catch { }
                }

                FilteredElementCollector floorCollector = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Floors)
                    .OfClass(typeof(Floor))
                    .WherePasses(levelFilter);

                // Type names of this level's floors in the configured phase. Only these names
                // receive room lists, so a ray that hits a floor type not present on this level is
                // dropped.
                List<string> floorsInLevel = new List<string>();

                foreach (Element floor in floorCollector)
                {
                    if (floor.get_Parameter(BuiltInParameter.PHASE_CREATED).AsValueString() != Zalvovik.Settings.Default.phasename) continue;
                    if (!floorsInLevel.Contains(floor.Name))
                    {
                        floorsInLevel.Add(floor.Name);
                    }
                }

                List<Draft_Clases.rooms_floors> room_Floors = new List<Draft_Clases.rooms_floors>();
                List<Draft_Clases.pomesh_s_polami> pomesh_S_Polami = new List<Draft_Clases.pomesh_s_polami>();

                //перебор всех помещений
                foreach (Room room in rooms)
                {
                    Draft_MainClasses.prBarCounter++;
                    UpdateProgress(progress, Draft_MainClasses.prBarCounter, "Расчет помещений", "Проверка помещения: " + room.Number);
                    // Ray start: the room's location point raised by half its unbounded height.
                    // Example: a point at Z 0 in a room 3 m high starts 1.5 m up.
                    XYZ tracePoint = new XYZ((((Location)room.Location) as LocationPoint).Point.X, (((Location)room.Location) as LocationPoint).Point.Y, (((Location)room.Location) as LocationPoint).Point.Z + room.UnboundedHeight / 2);
                    try
                    {
                        // Hits only floor faces in the temporary 3D view and ignores links.
                        ReferenceIntersector refIntersector = new ReferenceIntersector(new ElementCategoryFilter(BuiltInCategory.OST_Floors), FindReferenceTarget.Face, deleteV3);
                        refIntersector.FindReferencesInRevitLinks = false;
                        // When no floor is hit, firstFloor is null. The exception on the next line
                        // is caught below and the room is reported in exp.
                        ReferenceWithContext firstFloor = refIntersector.FindNearest(tracePoint, XYZ.BasisZ.Negate());

                        // The hit element is taken by its reference id; with links excluded it
                        // belongs to this document.
                        Element floor = doc.GetElement(firstFloor.GetReference().ElementId);

                        //перебор средтсвами фильтра по выбранному параметру
                        if (Draft_MainClasses.FilterFloors)
                        {
                            if (listFilterValues.Any())
                            {
                                // A continue inside the try skips the room without a message when
                                // the hit floor fails the filter.
                                if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter) == null) continue;
                                if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter).AsString() == null) continue;
                                if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter).AsString() != listFilterValues[f]) continue;
                            }
                        }

                        // The hit floor's area is kept for the optional write-back to the room.
                        room_Floors.Add(new Draft_Clases.rooms_floors { room_number = room.Number, room_id = room.Id, floor_name = floor.Name, floor_area = floor.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble() });

                    }
                    catch (Exception exception)
                    {
                        exp += "Ошибка: '" + exception.Message + "' возникла во время обработки помещения: " + room.Name + " \n ";
                    }
                }

                // Room numbers per floor name, sorted with CustomComparer and joined by commas. A
                // floor name with no rooms gets no entry, so its floors keep their previous value.
                foreach (string floorName in floorsInLevel)
                {
                    List<string> roomNumbers = new List<string>();
                    foreach (Draft_Clases.rooms_floors room_Floor in room_Floors)
                    {
                        if (room_Floor.floor_name == floorName) roomNumbers.Add(room_Floor.room_number);
                    }

                    if (roomNumbers.Any())
                    {
                        roomNumbers.Sort(new CustomComparer());
                        string spisok = "";
                        foreach (var roomNumber in roomNumbers)
                        {
                            spisok += roomNumber + ", ";
                        }
                        // Removes the final ", "; there is at least one entry here. Example: 101,
                        // B1, 12 become B1, 12, 101.
                        spisok = spisok.Remove(spisok.Length - 2);
                        pomesh_S_Polami.Add(new Draft_Clases.pomesh_s_polami
                        { floor_name = floorName, rooms = spisok });
                    }
                }

                FilteredElementCollector floorCollector1 = new FilteredElementCollector(doc)
                    .OfCategory(BuiltInCategory.OST_Floors)
                    .OfClass(typeof(Floor))
                    .WherePasses(levelFilter);

                // Floors are collected again for writing, using the same filter check as the room
                // pass.
                foreach (Element floor in floorCollector1)
                {
                    if (Draft_MainClasses.FilterFloors)
                    {
                        if (listFilterValues.Any())
                        {
                            if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter) == null) continue;
                            if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter).AsString() == null) continue;
                            if (floor.LookupParameter(Draft_MainClasses.selectedFilterParameter).AsString() != listFilterValues[f]) continue;
                        }
                    }

                    foreach (var room_floor in pomesh_S_Polami)
                    {
                        // A floor gets the list whose floor_name equals its type name.
                        if (floor.Name == room_floor.floor_name) floor.LookupParameter("Th_В каких помещениях").Set(room_floor.rooms);
                    }

                    MarkNonStructuralFloorAsFinishElement(floor);
                    SetFloorFinishAreaParameter(floor);
                    FillFloorScheduleInstanceParameters(doc, floor, Draft_MainClasses);
                }
                // Writes the hit floor's computed area into each room's Th_Площадь отделки пола.
                // Each room is matched to one floor, so the room gets that floor's whole area.
                if (Draft_MainClasses.RecheckAreas)
                {
                    foreach (Draft_Clases.rooms_floors room_Floor in room_Floors)
                    {
                        doc.GetElement(room_Floor.room_id).LookupParameter("Th_Площадь отделки пола").Set(room_Floor.floor_area);
                    }
                }


            }
        }

        /// <summary>
        /// Marks only floors whose structural flag is stored as integer 0. Structural floors,
        /// missing parameters and read-only flags are left alone.
        /// </summary>
        private static void MarkNonStructuralFloorAsFinishElement(Element floor)
        {
            Parameter parameter = floor?.get_Parameter(BuiltInParameter.FLOOR_PARAM_IS_STRUCTURAL);
            if (parameter == null || parameter.StorageType != StorageType.Integer || parameter.AsInteger() != 0)
                return;

            Parameter finishFlag = floor.LookupParameter(FinishElementParameterName);
            if (finishFlag != null && !finishFlag.IsReadOnly)
            {
                finishFlag.Set(YesValue);
            }
        }

        /// <summary>
        /// Copies the computed host area, in internal units, into the finish area parameter when
        /// both parameters exist and the target is writable.
        /// </summary>
        private static void SetFloorFinishAreaParameter(Element floor)
        {
            Parameter finishArea = floor?.LookupParameter(FinishAreaParameterName);
            Parameter hostArea = floor?.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED);
            if (finishArea == null || finishArea.IsReadOnly || hostArea == null || hostArea.StorageType != StorageType.Double)
                return;

            finishArea.Set(hostArea.AsDouble());
        }

        /// <summary>
        /// Copies two type values into instance parameters for scheduling: the user-selected mark
        /// parameter and the layer composition text.
        /// </summary>
        private static void FillFloorScheduleInstanceParameters(Document doc, Element floor, DraftMainClass Draft_MainClasses)
        {
            // Floors whose type cannot be resolved are skipped.
            Element floorType = doc?.GetElement(floor?.GetTypeId() ?? ElementId.InvalidElementId);
            if (floorType == null)
                return;

            SetStringParameter(
                floor,
                FloorScheduleNumberParameterName,
                ReadParameterAsScheduleText(doc, floorType, Draft_MainClasses.selectedMarkParameter));
            SetStringParameter(
                floor,
                FloorScheduleCompositionParameterName,
                ReadParameterAsScheduleText(doc, floorType, "Th_Состав пола"));
        }

        /// <summary>
        /// Turns a parameter into display text. Strings come back as stored, element ids as the
        /// referenced element's name, and other values as their value string. Missing values give
        /// an empty string.
        /// </summary>
        private static string ReadParameterAsScheduleText(Document doc, Element element, string parameterName)
        {
            if (element == null || string.IsNullOrWhiteSpace(parameterName))
                return string.Empty;

            Parameter parameter = element.LookupParameter(parameterName);
            if (parameter == null)
                return string.Empty;

            if (parameter.StorageType == StorageType.String)
                return parameter.AsString() ?? string.Empty;

            if (parameter.StorageType == StorageType.ElementId)
            {
                ElementId id = parameter.AsElementId();
                // An invalid id gives null, and the value string is used instead.
                Element value = id == ElementId.InvalidElementId ? null : doc.GetElement(id);
                return value?.Name ?? parameter.AsValueString() ?? string.Empty;
            }

            return parameter.AsValueString() ?? string.Empty;
        }

        /// <summary>
        /// Null values become empty strings; missing or read-only parameters are skipped without
        /// notice.
        /// </summary>
        private static void SetStringParameter(Element element, string parameterName, string value)
        {
            Parameter parameter = element?.LookupParameter(parameterName);
            if (parameter != null && !parameter.IsReadOnly)
            {
                parameter.Set(value ?? string.Empty);
            }
        }

        /// <summary>
        /// Binds the stair-finish shared parameter to floors as an instance parameter; it must run
        /// inside an open transaction. It does nothing when the definition cannot be found.
        /// </summary>
        private static void EnsureFloorScheduleFlagBinding(Document doc)
        {
            if (doc == null)
                return;

            Definition definition = FindDefinition(doc, StairFinishFlagParameterName, StairFinishFlagParameterGuid);
            if (definition == null)
                return;

            // The binding covers only the Floors category.
            CategorySet categories = doc.Application.Create.NewCategorySet();
            categories.Insert(doc.Settings.Categories[BuiltInCategory.OST_Floors]);
            Binding binding = doc.Application.Create.NewInstanceBinding(categories);

            // ReInsert replaces an existing binding with this floors-only one and returns false
            // when no binding exists, in which case Insert adds it.
            if (!doc.ParameterBindings.ReInsert(definition, binding))
            {
                doc.ParameterBindings.Insert(definition, binding);
            }
        }

        /// <summary>
        /// Looks through bound definitions by name first, then through shared parameter elements by
        /// GUID; returns null when neither is found.
        /// </summary>
        private static Definition FindDefinition(Document doc, string parameterName, Guid guid)
        {
            DefinitionBindingMapIterator iterator = doc.ParameterBindings.ForwardIterator();
            iterator.Reset();
            while (iterator.MoveNext())
            {
                // A name match returns the first bound definition with that name.
                if (iterator.Key.Name == parameterName)
                    return iterator.Key;
            }

            SharedParameterElement parameter = new FilteredElementCollector(doc)
                .OfClass(typeof(SharedParameterElement))
                .Cast<SharedParameterElement>()
                .FirstOrDefault(p => p.GuidValue == guid);
            return parameter?.GetDefinition();
        }

        /// <summary>
        /// Empties the room list of a floor that matched no room.
        /// </summary>
        private static void ClearRoomListParameter(Element floor)
        {
            Parameter roomListParameter = floor?.LookupParameter("Th_В каких помещениях");
            if (roomListParameter != null && !roomListParameter.IsReadOnly)
            {
                roomListParameter.Set(string.Empty);
            }
        }

        /// <summary>
        /// Builds a numbered list with one line per layer, such as "1. Screed - 50 мм". variant 0
        /// uses the material name, 1 the raw material name parameter and 2 the physical
        /// description; any other value leaves names empty. A layer without a material replaces the
        /// whole result with a single warning line.
        /// </summary>
        public string GetSostavPola(Document doc, ElementId Elid, int variant, DraftMainClass Draft_MainClasses)
        {
            FloorType floorType = doc.GetElement(Elid) as FloorType;

            string Put2 = "";
            int LayerNumberSostav = 1;
            foreach (CompoundStructureLayer layer in ((HostObjAttributes)floorType).GetCompoundStructure()
                .GetLayers())
            {
                // Stops at the first layer without a material and discards the lines built so far.
                if (!(doc.GetElement(layer.MaterialId) is Material material))
                {
                    Put2 = "Уточните состав этого пола";
                    break;
                }

                var name = "";
                if (variant == 0)
                {
                    name = material.Name;
                    if (Draft_MainClasses.DeletePrefix)
                    {
                        // With DeletePrefix, keeps only the text after the last underscore; for
                        // example A_B_Concrete becomes Concrete.
                        if (material.Name.Contains('_'))
                        {
                            name = "";
                            var ss = material.Name.Split('_').ToList<string>();
                            name = ss.Last();

                        }
                    }
                }
                // If the chosen parameter holds no text, AsString can return null, and the line
                // then shows no name.
                if (variant == 1) name = material.get_Parameter(BuiltInParameter.RAW_MATERIAL_NAME).AsString();
                if (variant == 2) name = material.get_Parameter(BuiltInParameter.MATERIAL_PHYSICAL_DESCRIPTION).AsString();
                // Layer width in feet times 304.8, rounded to whole millimetres; for example 0.164
                // ft gives 49.99 and then 50 мм.
                var width = " - " + Math.Round(layer.Width / (1.0 / 304.8)) + " мм";
                // A layer that rounds to 0 mm gets no width suffix.
                if (Math.Round(layer.Width / (1.0 / 304.8)) == 0) width = "";

                // Numbering counts only the listed layers and starts at 1.
                Put2 += LayerNumberSostav + ". " + name + width + Environment.NewLine;
                LayerNumberSostav += 1;
            }
            return Put2;
        }

        /// <summary>
        /// Returns the id of the drafting view family type named Эскизы полов. If that type is
        /// missing, it duplicates the first drafting type in its own transaction, so the call that
        /// creates it must happen while no transaction is open.
        /// </summary>
        public static ElementId GetViewForDraftingsId(Document doc)
        {
            ViewFamilyType viewFamilyType = new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType)).FirstElement() as ViewFamilyType;
            bool isNewType = true;
            foreach (ViewFamilyType f in new FilteredElementCollector(doc)
                .OfClass(typeof(ViewFamilyType)))
            {
                if (f.Name == "Эскизы полов")
                {
                    viewFamilyType = f;
                    isNewType = false;
                    break;
                }
            }

            // If no drafting type exists, the id of the first view family type is returned.
            if (isNewType)
            {
                foreach (ViewFamilyType f in new FilteredElementCollector(doc)
                    .OfClass(typeof(ViewFamilyType)))
                {
                    if (f.ViewFamily == ViewFamily.Drafting)
                    {
                        using (Transaction t = new Transaction(doc, "Создание нового типа чертежных видов"))
                        {
                            t.Start();
                            viewFamilyType = f.Duplicate("Эскизы полов") as ViewFamilyType;
                            t.Commit();
                        }
                        break;
                    }
                }
            }

            ElementId FRegCategory = viewFamilyType.Id;
            return FRegCategory;
        }

        /// <summary>
        /// Deletes every sketch-type drafting view that is not flagged Th_Blocked. For each flagged
        /// view it records the name in blockedFloors and moves its filled regions to blocked_
        /// copies of their types, so the later deletion of draft_ types leaves them in place.
        /// </summary>
        public static void PurgeUnblockedViews(Document doc, DraftMainClass Draft_MainClasses)
        {
            using (Transaction transaction = new Transaction(doc, "Очистка видов эскизов полов"))
            {
                transaction.Start();

                ICollection<ElementId> views = new Collection<ElementId>();
                foreach (var ff in new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)))
                {
                    // Only views of the sketch type take part. Calls here find the existing type,
                    // since MainAction creates it first.
                    if ((ff.GetTypeId()) != GetViewForDraftingsId(doc)) continue;
                    // A Th_Blocked value of 1 keeps the view; any other value queues it for
                    // deletion.
                    if (!(ff.LookupParameter("Th_Blocked").AsInteger() == 1))
                    {
                        views.Add((ff as Element).Id);
                    }
                    else
                    {
                        Draft_MainClasses.blockedFloors.Add((ff as Element).Name);
                        Random random = new Random();
                        foreach (FilledRegion region in new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).OwnedByView(ff.Id))
                        {
                            FilledRegionType oldFilledRegionType = (doc.GetElement(region.GetTypeId()) as FilledRegionType);
                            // Regions already on blocked_ types keep them, so repeated runs do not
                            // duplicate types again.
                            if (!oldFilledRegionType.Name.StartsWith("blocked_"))
                            {
                                // The new name joins a random number and the old type id after the
                                // blocked_ prefix.
                                var frType = oldFilledRegionType.Duplicate("blocked_" + random.Next().ToString() + "_" + oldFilledRegionType.Id.ToString()) as FilledRegionType;
                                region.ChangeTypeId(frType.Id);
                            }
                        }
                    }
                }
                // If a view cannot be deleted, for example the active one, the method rethrows
                // without Commit. Disposing the transaction then rolls back the whole purge,
                // including the type changes above, and the caller's run stops.
                try
                {
                    doc.Delete(views);
                }
                catch
                {
                    TaskDialog.Show("Внимание!", "Один из видов, который должен быть удален, сейчас активен. Невозможно продолжить, перейдите на другой вид.");
                    throw;
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Updates the progress view model. It then invokes an empty action at Render priority on
        /// the current dispatcher, which lets pending rendering run so the window refreshes during
        /// long work. A null progress does nothing.
        /// </summary>
        private static void UpdateProgress(Core.Progress.OperationProgressViewModel progress, int value, string stage, string status)
        {
            if (progress == null)
                return;

            // Clamped to the maximum; for example value 120 with a maximum of 100 shows 100 / 100.
            progress.Progress = Math.Min(value, progress.ProgressMax);
            progress.ProgressText = progress.Progress + " / " + progress.ProgressMax;
            progress.StageText = stage;
            progress.StatusText = status;
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Render,
                new Action(() => { }));
        }

        /// <summary>
        /// One floor type group on one level: the floors that share a name and the room numbers
        /// found for them.
        /// </summary>
        public class FloorTypeList
        {
            public string Name { get; set; }
            public List<Element> Floors = new List<Element>();

            public List<string> SpisokPomesheniy = new List<string>();

            /// <summary>
            /// Joins room numbers with non-numeric ones sorted first, then integers sorted by
            /// value; for example 101, A2, 12 give A2, 12, 101. An empty list gives an empty
            /// string.
            /// </summary>
            public string ParameterValue
            {
                get
                {
                    List<int> sortIntArray = new List<int>();
                    List<string> sortStringArray = new List<string>();

                    foreach (string room in SpisokPomesheniy)
                    {
                        // Numeric entries are those int.TryParse accepts, so 007 is written as 7.
                        if (int.TryParse(room, out int _)) sortIntArray.Add(int.Parse(room));
                        else sortStringArray.Add(room);
                    }

                    sortIntArray.Sort();
                    sortStringArray.Sort();
                    var temp = "";
                    if (sortStringArray.Any())
                    {
                        foreach (var s in sortStringArray)
                        {
                            temp += s + ", ";
                        }
                    }
                    if (sortIntArray.Any())
                    {
                        foreach (var s in sortIntArray)
                        {
                            temp += s + ", ";
                        }
                    }
                    // Removes the final ", " when anything was added.
                    if (temp.Length >= 2) temp = temp.Remove(temp.Length - 2);
                    return temp;
                }
            }


        }

        /// <summary>
        /// Collects per-room errors from FindRoomsSimple; MainAction appends this text to its
        /// messages.
        /// </summary>
        public string exp = "";
        /// <summary>
        /// Failure preprocessor that deletes DuplicateValue warnings and lets the transaction
        /// continue; other failures pass through unchanged.
        /// </summary>
        public class DuplicateMarkSwallower : IFailuresPreprocessor
        {
            public FailureProcessingResult PreprocessFailures(FailuresAccessor a)
            {
                var failures = a.GetFailureMessages();
                foreach (var failure in failures)
                {
                    var failureId = failure.GetFailureDefinitionId();

                    // Suppress failure quitely 
                    if (BuiltInFailures.GeneralFailures.DuplicateValue == failureId)
                    {
                        a.DeleteWarning(failure);
                    }
                }
                return FailureProcessingResult.Continue;
            }
        }
        /// <summary>
        /// Orders room numbers: integers by value, every integer after every non-integer, and
        /// non-integers by string.Compare. Example: 10, 9, B, A become A, B, 9, 10.
        /// </summary>
        public class CustomComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                int normal1, normal2;
                bool isNormal1 = int.TryParse(x, out normal1);
                bool isNormal2 = int.TryParse(y, out normal2);
                
                // Both numeric: compared as integers, so 9 comes before 10, unlike in a text sort.
                if (isNormal1 && isNormal2)
                {
                    int a = int.Parse(x);
                    return a.CompareTo(int.Parse(y));
                }
                // Only x is numeric, so x goes after y.
                if (isNormal1) return 1;
                if (isNormal2) return -1;
                // string.Compare uses the current culture.
                return string.Compare(x, y);
            }
        }
    }

}
