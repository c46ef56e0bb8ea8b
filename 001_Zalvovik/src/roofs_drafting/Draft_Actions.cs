/*
 * Builds, for each roof type in the run, a drafting view that draws its layers as stacked filled
 * regions with thickness dimensions. It saves that view into the project as an image, then writes
 * the image, a numbered layer list and, optionally, a mark back onto the roof type. MainAction
 * wraps everything in one transaction group that is assimilated at the end, so a run is one undo
 * step. It first resolves the drafting view type through GetViewForDraftingsId.
 * PurgeUnblockedViews then deletes unlocked views of that type and records locked ones in
 * RoofMainClasses.blockedFloors, so their drawings are reused rather than redrawn. Generated
 * filled region types and images carry the "draft_roof_" prefix, which is how the next run finds
 * and removes them.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Core.Progress;

namespace roofs_drafting
{
    public class Draft_Actions
    {
        /// <summary>
        /// Expects RoofMainClasses to be filled with the roof type ids, line and dimension styles
        /// and settings. progress may be null, and then no progress is reported.
        /// </summary>
        public void MainAction(ExternalCommandData commandData, RoofMainClasses Roof_MainClasses, OperationProgressViewModel progress = null)
        {
            UIApplication uiapp = commandData.Application;
            UIDocument uiDoc = uiapp.ActiveUIDocument;
            Document Doc = uiDoc.Document;
            // Every outline drawn below uses this style: the projection graphics style of the
            // chosen line category.
            GraphicsStyle graphicsStyle = Roof_MainClasses.SelectedLinestyle.cat.GetGraphicsStyle(GraphicsStyleType.Projection);

            using (TransactionGroup trg = new TransactionGroup(Doc, "Создание спецификации кровель с картинками"))
            {
                trg.Start();
                Stopwatch sw = new Stopwatch();
                sw.Start();

                //определяем вид, который будем менять
                ElementId viewId = GetViewForDraftingsId(Doc);
                // Must run after GetViewForDraftingsId. The view type then exists, so the call
                // repeated inside the purge transaction finds it by name and does not open a
                // second transaction, which Revit forbids while one is open. It must also run
                // before the deletions below, because it moves the regions of kept views off the
                // "draft_roof_" types that are about to be deleted.
                PurgeUnblockedViews(Doc, Roof_MainClasses);

                //начало загрузки данных в модель
                Transaction tH1 = new Transaction(Doc, "First transaction");
                tH1.Start();
                #region одна транзакция
                // Clears what an earlier run generated: filled region types starting with
                // "draft_roof_" and images whose names contain it. Deleting a type also deletes
                // the regions that use it, which is why kept views were retyped first.
                ICollection<ElementId> elem_for_delete = new List<ElementId>();
                foreach (FilledRegionType elem in new FilteredElementCollector(Doc).OfClass(typeof(FilledRegionType)))
                {
                    if (elem.Name.StartsWith("draft_roof_"))
                        elem_for_delete.Add(elem.Id);
                }
                foreach (ImageView elem in new FilteredElementCollector(Doc).OfClass(typeof(ImageView)))
                {
                    if (elem.Name.Contains("draft_roof_"))
                        elem_for_delete.Add(elem.Id);
                }
                Doc.Delete(elem_for_delete);
                // Names of the "draft_roof_" filled region types that exist in this run. A layer
                // whose name is already listed reuses that type instead of creating another.
                List<string> long_filled_region_name = new List<string>();
                List<ElementId> views_to_del = new List<ElementId>();
                string errorReport = "";
                // Running number for marks. It advances only when SortRoofs is on, in list order,
                // so with prefix "R-" the types get "R-1", "R-2" and so on.
                int n = 1;
                Draft_Post2019 drPost2019 = new Draft_Post2019();
                ElementId byCategoryPatternId = drPost2019.Create_FRT_ByCategory(Doc);
                // Registering this name sends layers without a material to the lookup branch
                // below, which searches for a type with this name rather than creating one.
                long_filled_region_name.Add("draft_roof_По категории");
                tH1.Commit();

                //создание и заполнение видов
                foreach (ElementId elementId in Roof_MainClasses.usedRooftypeList)
                {
                    // The counter lives on the shared options object, so progress continues from
                    // whatever value it already holds.
                    Roof_MainClasses.prBarCounter++;

                    RoofType tRoofType = Doc.GetElement(elementId) as RoofType;
                    UpdateProgress(progress, Roof_MainClasses.prBarCounter, "Обработка типов кровель", tRoofType != null ? "Создание эскиза: " + tRoofType.Name : "Создание эскиза кровли");


                    // The same Transaction object is started and committed several times per roof
                    // type. Each part has to be committed before the active view can change.
                    tH1.Start();
                    // The layer list is written for every roof type, including locked ones whose
                    // drawing is not redrawn.
                    tRoofType.LookupParameter("Th_Состав кровли").Set(new Draft_Actions().GetSostavKrovli(Doc, elementId, Roof_MainClasses.RoofNameSourse, Roof_MainClasses));
                    // This is only a placeholder. It is replaced either by a new view below or by
                    // the locked view that has the roof type's name.
                    ViewDrafting tViewDrafting = new FilteredElementCollector(Doc).OfClass(typeof(ViewDrafting)).FirstOrDefault() as ViewDrafting; //пустой вид, который все скоро буде заполнять

                    //создание вида
                    if (!Roof_MainClasses.blockedFloors.Contains(Doc.GetElement(elementId).Name))
                    {
                        tViewDrafting = ViewDrafting.Create(Doc, viewId); //создание вида
                        tViewDrafting.Name = Doc.GetElement(elementId).Name;
                        tViewDrafting.Scale = Roof_MainClasses.Scale;
                        // currentHeight is the y of the top edge of the next layer; it starts at 0
                        // and moves down by each drawn layer's width. adjacentLineCounter counts
                        // consecutive thin layers whose labels were moved.
                        double currentHeight = 0;
                        int adjacentLineCounter = 0;

                        //Получить слои из типа кровли и сформировать чертеж каждого из слоев
                        foreach (CompoundStructureLayer layer in tRoofType.GetCompoundStructure().GetLayers())
                        {
                            // Layers thinner than the short curve tolerance are skipped and
                            // reported. Revit cannot create lines that short, so the rectangle
                            // below would fail.
                            if (layer.Width == 0 | layer.Width < uiapp.Application.ShortCurveTolerance)
                            {
                                errorReport += "Слой №" + (layer.LayerId + 1) + " в типе кровли " + tRoofType.Name + " имеет слишком маленькое значение толщины. Он не отображен на чертеже." + Environment.NewLine;
                            }
                            else
                            {
                                //Поиск в проекте штриховки region, если не найдена то создание новой(именно один экз. для одного материала)

                                //поиск имени штриховки разреза по материалу
                                string sumbolof_link_m = "По категории";
                                // Layers without a material use the by-category pattern. Otherwise
                                // the type is keyed by the material id, so all layers of one
                                // material share one filled region type across every roof type.
                                ElementId patternId = byCategoryPatternId;
                                Material layerMaterial = Doc.GetElement(layer.MaterialId) as Material;
                                if (layerMaterial != null)
                                {
                                    sumbolof_link_m = layerMaterial.Id.ToString();
                                    ElementId cutPatternId = drPost2019.MatCutPattern(layerMaterial);
                                    if (!drPost2019.IsValidFilledRegionPatternId(Doc, cutPatternId))
                                    {
                                        errorReport += "Материал \"" + layerMaterial.Name + "\" в типе кровли " + tRoofType.Name + " имеет некорректную штриховку разреза. Использована штриховка по категории." + Environment.NewLine;
                                    }
                                    // After the report above, an unusable cut pattern is replaced
                                    // by the by-category pattern.
                                    patternId = drPost2019.GetSafeFilledRegionPatternId(Doc, cutPatternId, byCategoryPatternId);
                                }
                                String searchMatName = "draft_roof_" + sumbolof_link_m;
                                ElementId tFilledRegionTypeId = null;
                                if (long_filled_region_name.Contains(searchMatName))
                                {
                                    // Searches by exact name. If several types match, the last one
                                    // found is used.
                                    foreach (FilledRegionType elem in new FilteredElementCollector(Doc).OfClass(typeof(FilledRegionType)))
                                    {
                                        if (elem.Name == searchMatName) tFilledRegionTypeId = elem.Id;
                                    }
                                }
                                else
                                {
                                    //создание новой штриховки
                                    FilledRegionType tFilledRegionType = drPost2019.CreatNewFilledRegion(patternId, Doc, sumbolof_link_m);

                                    long_filled_region_name.Add(tFilledRegionType.Name);
                                    tFilledRegionTypeId = tFilledRegionType.Id;
                                }

                                //расчет координат для чертежа слоя
                                double height = -1 * layer.Width;
                                // Every layer rectangle has the same fixed width, and only its
                                // height changes. With layers 0.1 and 0.05 thick, the rectangles
                                // span y 0 to -0.1 and y -0.1 to -0.15.
                                double width = 0.9842517;
                                XYZ point1 = new XYZ(0, currentHeight, 0);
                                XYZ point2 = new XYZ(width, currentHeight, 0);
                                XYZ point3 = new XYZ(width, currentHeight + height, 0);
                                XYZ point4 = new XYZ(0, currentHeight + height, 0);
                                List<Curve> tListCurves = new List<Curve> { Line.CreateBound(point1, point2), Line.CreateBound(point2, point3), Line.CreateBound(point3, point4), Line.CreateBound(point4, point1) };
                                IList<CurveLoop> tCurveLoops = new List<CurveLoop> { CurveLoop.Create(tListCurves) };
                                FilledRegion tFilledRegion = FilledRegion.Create(Doc, tFilledRegionTypeId, tViewDrafting.Id, tCurveLoops);

                                //расчет размерной цепочки
                                currentHeight += height;
                                // currentHeight has already moved to this layer's bottom edge, so
                                // the dimension line starts there, a fixed offset left of the
                                // regions.
                                Line tCurveDimension = Line.CreateBound(new XYZ(0 - 0.098425169999999993, currentHeight, 0), new XYZ(0 - 0.098425169999999993, currentHeight + height, 0));
                                ReferenceArray tRefArray = new ReferenceArray();
                                // The top and bottom edges (line1, line2) are drawn as detail
                                // lines so their references can be dimensioned. The sides complete
                                // the outline in the chosen line style.
                                Curve line1 = Line.CreateBound(point1, point2);
                                Curve line2 = Line.CreateBound(point4, point3);
                                Curve line3 = Line.CreateBound(point1, point4);
                                Curve line4 = Line.CreateBound(point2, point3);

                                DetailCurve tCurve1 = Doc.Create.NewDetailCurve(tViewDrafting, line1);
                                DetailCurve tCurve2 = Doc.Create.NewDetailCurve(tViewDrafting, line2);
                                DetailCurve tCurve3 = Doc.Create.NewDetailCurve(tViewDrafting, line3);
                                DetailCurve tCurve4 = Doc.Create.NewDetailCurve(tViewDrafting, line4);

                                tCurve1.LineStyle = graphicsStyle;
                                tCurve2.LineStyle = graphicsStyle;
                                tCurve3.LineStyle = graphicsStyle;
                                tCurve4.LineStyle = graphicsStyle;

                                // Dimensioning between the top and bottom edges measures the
                                // layer's thickness.
                                tRefArray.Append(tCurve1.GeometryCurve.Reference);
                                tRefArray.Append(tCurve2.GeometryCurve.Reference);
                                Dimension dimension = Doc.Create.NewDimension(tViewDrafting, tCurveDimension, tRefArray, Roof_MainClasses.SelectedDimstyle.DType);
                                // A thin layer's label is moved further left, one step per
                                // consecutive thin layer, so neighbouring labels do not overlap. A
                                // thicker layer resets the step. For the third thin layer in a row
                                // the counter is 2, and x = -0.19685 - 2 * 0.0984 ≈ -0.394.
                                if (dimension.Value < 0.07)
                                {
                                    dimension.LeaderEndPosition = new XYZ(0 - 0.19685033999999999 - adjacentLineCounter * 3.280839 * 0.03, currentHeight, 0);
                                    adjacentLineCounter++;
                                }
                                else adjacentLineCounter = 0;

                                // Draws a very short detail line to the right of the region at the
                                // layer's bottom edge. It gets no line style of its own.
                                Curve curveMerka = Line.CreateBound(new XYZ(width + 0.19685033999999999, currentHeight, 0), new XYZ(width + 0.20013117899999999, currentHeight, 0));
                                DetailCurve tCurve5 = Doc.Create.NewDetailCurve(tViewDrafting, curveMerka);
                            }
                        }
                    }
                    else
                    {
                        // Locked views are matched to the roof type by view name.
                        foreach (ViewDrafting elem in new FilteredElementCollector(Doc).OfClass(typeof(ViewDrafting))) //сопоставляем по имени Revit
                        {
                            if (elem.Name == Doc.GetElement(elementId).Name)
                            {
                                tViewDrafting = elem;
                                break;
                            }
                        }
                    }
                    // Commit before switching the active view, since Revit does not allow changing
                    // it while a transaction is open.
                    tH1.Commit();
                    //выгрузка картинок
                    uiDoc.ActiveView = tViewDrafting;
                    tH1.Start();
                    // Thin lines are turned off only for the export, so the image shows line
                    // weights, and the user's setting is restored afterwards.
                    bool enabled = ThinLinesOptions.AreThinLinesEnabled;
                    ThinLinesOptions.AreThinLinesEnabled = false;
                    // "draft_roof_" plus the view name equals "draft_roof_" plus the roof type
                    // name, which the ImageType search below matches. The next run deletes these
                    // images by the same prefix.
                    ImageExportOptions tImageExportOptions = new ImageExportOptions { PixelSize = Roof_MainClasses.ImageSize, ImageResolution = ImageResolution.DPI_300, ViewName = "draft_roof_" + tViewDrafting.Name };
                    Doc.SaveToProjectAsImage(tImageExportOptions);
                    ThinLinesOptions.AreThinLinesEnabled = enabled;
                    //получить открытые виды(его закрываем)
                    views_to_del.Add(uiDoc.ActiveView.Id);
                    //картинка - Проект выбранному типу кровли.
                    foreach (ImageType item in new FilteredElementCollector(Doc).OfClass(typeof(ImageType)))
                    {
                        // The first image type with a matching name goes into the chosen image
                        // parameter. If none matches, the parameter keeps its old value.
                        if ("draft_roof_" + tRoofType.Name == item.Name)
                        {
                            tRoofType.LookupParameter(Roof_MainClasses.selectedImageParameter).Set(item.Id);
                            break;
                        }
                    }
                    //поставить марку
                    if (Roof_MainClasses.SortRoofs)
                    {
                        tRoofType.LookupParameter(Roof_MainClasses.selectedMarkParameter).Set(Roof_MainClasses.Prefix + n);
                        n += 1;
                    }
                    tH1.Commit();

                }
                //закрыть виды,
                foreach (ElementId elementId in views_to_del)
                {
                    // Each exported view was made active and so stays open. They are closed here,
                    // after all exports are done.
                    IList<UIView> uiviews = uiDoc.GetOpenUIViews();
                    foreach (UIView cntrl in uiviews)
                    {
                        if (cntrl.ViewId == elementId)
                            cntrl.Close();

                    }
                }
                // Merges all the transactions above into one undo entry.
                trg.Assimilate();

                #endregion
                sw.Stop();
                // errorReport lists skipped thin layers and materials with unusable cut patterns.
                // It stays empty when there were none.
                new Core.ShowResult().Show("Данные для спецификации кровли получены!" + Environment.NewLine + "Затрачено времени " + Convert.ToString(sw.Elapsed.TotalSeconds) + " сек.", errorReport);
            }
        }


        //возвращает строку с составом кровли
        public string GetSostavKrovli(Document doc, ElementId Elid, int variant, RoofMainClasses Roof_MainClasses)
        {

            // Builds one numbered line per layer, such as "1. Name - 20 мм". variant 0 takes the
            // material name, 1 takes the material's DOOR_NUMBER parameter, and any other value
            // leaves the name empty.
            RoofType m_RoofType = doc.GetElement(Elid) as RoofType;
            string sost_krovli = "";
            int number = 1;
            foreach (CompoundStructureLayer layer in m_RoofType.GetCompoundStructure().GetLayers())
            {

                Material lay_mater = doc.GetElement(layer.MaterialId) as Material;
                // A layer without a material replaces everything built so far with a single notice
                // and stops, so a partial list is never returned.
                if (lay_mater == null)
                {
                    sost_krovli = "Уточните состав этой кровли";
                    break;
                }
                string mater_name = "";
                if (variant == 0)
                {
                    mater_name = lay_mater.Name;
                    if (Roof_MainClasses.DeletePrefix)
                    {
                        if (lay_mater.Name.Contains('_')) //_ ГОСТ 2.126
                        {
                            // With DeletePrefix on, only the text after the last underscore is
                            // kept: "A_B_Brick" becomes "Brick".
                            List<string> tMatNameList = lay_mater.Name.Split('_').ToList();
                            mater_name = tMatNameList.Last();
                        }
                    }
                }
                if (variant == 1)
                    mater_name = lay_mater.get_Parameter(BuiltInParameter.DOOR_NUMBER).AsString();
                // Layer width is in internal units. Dividing by 0.003281 and rounding gives the
                // millimetres shown, so 0.0656 gives 20. A width that rounds to 0 gets no
                // thickness suffix.
                string ot = " - " + Math.Round(layer.Width / 0.003281) + " мм";
                if (Math.Round(layer.Width / 0.003281) == 0)
                    ot = "";
                sost_krovli += number + ". " + mater_name + ot + Environment.NewLine;
                number++;
            }
            return sost_krovli;
        }

        /// <summary>
        /// Returns the id of the drafting view type named "Эскизы кровель". If that type is
        /// missing, it duplicates the first Drafting family type in its own transaction, so it
        /// needs no other transaction open then. If no Drafting type exists, the first view family
        /// type of any kind is returned.
        /// </summary>
        public static ElementId GetViewForDraftingsId(Document doc)
        {
            ViewFamilyType tViewFamilyType = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).FirstElement() as ViewFamilyType;
            bool tCreateNewType = true;
            foreach (ViewFamilyType elem in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
            {
                if (elem.Name == "Эскизы кровель")
                {
                    tViewFamilyType = elem;
                    tCreateNewType = false;
                    break;
                }
            }
            if (tCreateNewType)
            {
                foreach (ViewFamilyType elem in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
                {
                    if (elem.ViewFamily == ViewFamily.Drafting)
                    {
                        using (Transaction tDublicateViewFamilyType = new Transaction(doc, "Создание нового типа чертежных видов"))
                        {
                            tDublicateViewFamilyType.Start();
                            tViewFamilyType = elem.Duplicate("Эскизы кровель") as ViewFamilyType;
                            tDublicateViewFamilyType.Commit();
                        }
                        break;
                    }
                }
            }

            ElementId viewId = tViewFamilyType.Id;
            return viewId;
        }

        // Удаление только не заблокированных видов эскиза кровель
        // Заблокированные виды (Th_Blocked = 1) будут сохранены
        public static void PurgeUnblockedViews(Document doc, RoofMainClasses Roof_MainClasses)
        {
            #region очитка от ненужных видов
            // В этой транзакции происходит удаление видов,
            // в них еще нельзя записывать или удалять данные,
            // исходя из ограничений API Revit
            using (Transaction tRemoveElem = new Transaction(doc, "Очистка видов эскизов кровель"))
            {
                // Only views of the roof sketch type are considered, so views of other types are
                // never deleted here.
                tRemoveElem.Start();
                ICollection<ElementId> elem_for_delete = new Collection<ElementId>();

                // Определяем elementId для удаления - только НЕ заблокированные
                foreach (ViewDrafting elem in new FilteredElementCollector(doc).OfClass(typeof(ViewDrafting)))
                {
                    // Это не наш тип вида
                    if (elem.GetTypeId() != GetViewForDraftingsId(doc)) continue;

                    // Names of locked views (Th_Blocked = 1) go into blockedFloors. MainAction
                    // reuses those views instead of drawing them anew.
                    if (elem.LookupParameter("Th_Blocked").AsInteger() != 1)
                    {
                        elem_for_delete.Add(elem.Id); // Не заблокирован - удаляем
                    }
                    else
                    {
                        // Заблокирован - сохраняем, но проверяем штриховки
                        Roof_MainClasses.blockedFloors.Add(elem.Name);

                        // переименуем штриховку, которая есть в заблокированных
                        Random random = new Random();
                        // Each region in a kept view moves to its own "blocked_roof_" copy of its
                        // type, because MainAction later deletes every "draft_roof_" type and
                        // would take these regions with it. The random number and the original id
                        // keep the copy names distinct. Regions already on a "blocked_roof_" type
                        // are left alone, so repeated runs do not copy them again.
                        foreach (FilledRegion elemf in new FilteredElementCollector(doc).OfClass(typeof(FilledRegion)).OwnedByView(elem.Id))
                        {
                            FilledRegionType m_FilledRegionType = doc.GetElement(elemf.GetTypeId()) as FilledRegionType;
                            if (!m_FilledRegionType.Name.StartsWith("blocked_roof_"))
                            {
                                FilledRegionType elemfr = m_FilledRegionType.Duplicate("blocked_roof_" + random.Next() + "_" + m_FilledRegionType.Id) as FilledRegionType;
                                elemf.ChangeTypeId(elemfr.Id);
                            }
                        }
                    }
                }
                try
                {
                    doc.Delete(elem_for_delete);
                }
                catch
                {
                    TaskDialog.Show("Внимание!", "Один из видов, который должен быть удален, сейчас активен. Невозможно продолжить, перейдите на другой вид.");
                    // Rethrowing without Commit lets the using block roll back this transaction,
                    // including the retyping above, and stops the caller's run.
                    throw;
                }
                tRemoveElem.Commit();
            }
            #endregion
        }

        /// <summary>
        /// Does nothing without a view model. The value is clamped to ProgressMax. The empty Invoke
        /// at Render priority lets the dispatcher process pending work at that priority and above,
        /// so the bound window repaints while MainAction keeps the thread busy.
        /// </summary>
        private static void UpdateProgress(OperationProgressViewModel progress, int value, string stage, string status)
        {
            if (progress == null)
                return;

            progress.Progress = Math.Min(value, progress.ProgressMax);
            progress.ProgressText = progress.Progress + " / " + progress.ProgressMax;
            progress.StageText = stage;
            progress.StatusText = status;

            Dispatcher.CurrentDispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));
        }
    }
}
