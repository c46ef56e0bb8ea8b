using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Schema = Autodesk.Revit.DB.ExtensibleStorage.Schema;
using Zalvovik.Finish_Ceiling;
using Zalvovik.Core;

namespace RebuildCeiling
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public static string schemaGuid = "206f2a17-0ba6-4b32-8664-d4d086b10729";

        public class floor_for_delete
        {
            public Room upd_room { get; set; }

            public ElementId del_floor_id { get; set; }
        }

        public class the_new_floors
        {
            public Room room_cl { get; set; }
            public CeilingType new_fl_type { get; set; }
            public double abovelevel { get; set; }
        }

        public Result Execute(
          ExternalCommandData commandData,
          ref string message,
          Autodesk.Revit.DB.ElementSet elements)
        {
            //start revit stuff
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application application = uiapp.Application;
            Document doc = uidoc.Document;

            #region Статистика
            // The usage counter is saved only when tnMode is on.
            if (Zalvovik.Settings.Default.tnMode)
            {
                TNStatistics.Default.CeilingRebuild++;
                TNStatistics.Default.Save();
            }
            #endregion

            #region Псевдослучайный GUID

            Random r = new Random();
            int number = r.Next();

            #endregion

            #region Обработка ошибок
            string ErrorsList = "";    // переменная для хранения списка ошибок
            #endregion

            // таймер
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            #region Все потолки в помещениях, Поиск уровней, Поиск типа 3д-вида

            // если потолков НЕТ
            if (!new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Ceilings)
                .OfClass(typeof(Ceiling))
                .Any())
            {
                TaskDialog.Show("Предупреждение!", "В проекте не удалось найти потолки. \nНечего обрабатывать.");
                return Result.Cancelled;
            }


            // проверка на помещения
            var spatials = new List<SpatialElement>();
            // Rooms with zero area are unplaced and do not count.
            foreach (Room el in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms))
            {
                if (el.Area > 0)
                    spatials.Add(el);
            }
            if (!spatials.Any())
            {
                TaskDialog.Show("Внимание!", "В проекте не обнаружено размещенных помещений. Нечего обрабатывать.");
                return Result.Cancelled;
            }

            // для 3д-вида

            ElementId default3DViewTypeId = new FilteredElementCollector(doc)  // возможное id базового типа 3д-вида может и меняться, если в проекте удалили, так страхуюсь 
               .OfClass(typeof(ViewFamilyType))
               .FirstElementId();

            // Поиск типа 3д-вида
            foreach (ViewFamilyType q in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
                if (q.ViewFamily == ViewFamily.ThreeDimensional)
                {
                    default3DViewTypeId = q.Id;
                    break;
                }

            TransactionGroup transactionGroup = new TransactionGroup(doc);
            transactionGroup.Start("Rebuild Ceilings");

            // трансакция для создания временного 3д-вида
            Transaction newView3DTransaction = new Transaction(doc, "Create temporary 3d View");
            newView3DTransaction.Start();

            // создание 3д-вида
            View3D new3Dview = View3D.CreatePerspective(doc, default3DViewTypeId);
            newView3DTransaction.Commit();

            // новый список уровней с помещениями (всех-всех уровней!!!)
            FilteredElementCollector levelCollector = new FilteredElementCollector(doc);

            // Получаем текущий выбор элементов
            bool isRoom = false;
            ICollection<ElementId> currentSelection = uidoc.Selection.GetElementIds();
            foreach (var id in currentSelection)
            {
                Element currentElement = doc.GetElement(id);
                if (currentElement.Category.Id == doc.Settings.Categories.get_Item(BuiltInCategory.OST_Rooms).Id)
                    isRoom = true;
            }


            // если что-то выделено - тогда обрабатывать только это, иначе все
            // если что-то выделено, что НЕ помещения, тогда обрабатывать все
            if (isRoom)
            {
                // Non-room elements in a mixed selection are dropped by the category filter.
                levelCollector = new FilteredElementCollector(doc, currentSelection).OfCategory(BuiltInCategory.OST_Rooms);
            }
            else
                levelCollector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms);

            #endregion


            #region Код

            // список для удаления потолков
            List<floor_for_delete> flooorlist = new List<floor_for_delete>();

            // список для создания потолков
            List<the_new_floors> the_new_floors_list = new List<the_new_floors>();

            #region собираем данные

            foreach (Room room_cl in levelCollector)
            {
                #region Проверки - актуальная фаза, существующие замкнутые контуры, ненулевая площадь

                // на всякий случай
                if (room_cl == null) continue;

                // если нет замкнутого контура
                if (room_cl.Location == null) continue;

                // если площадь = 0, то помещение неразмещенное!!! 
                if (room_cl.Area.Equals(0)) continue;

                // проверка на актуальный типоразмер и обрабатываемую фазу
                if (room_cl.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename) continue;

                #endregion

                // проверка на изменение контуров помещения - формирование строки посчёта контуров
                //Получаем список границ помещения
                SpatialElement sr = room_cl as SpatialElement;

                string contour_sum = "";
                var boundarySegments = sr.GetBoundarySegments(new SpatialElementBoundaryOptions());

                //Получить первый список
                var segList = sr.GetBoundarySegments(new SpatialElementBoundaryOptions()).First();

                foreach (BoundarySegment seg in segList)
                {
                    // The signature covers only the first boundary loop: each segment's start X
                    // and Y written one after the other, then "|", in the current culture. Starts
                    // (0, 0) and (10.5, 0) give "00|10.50|". The same text is rebuilt after the
                    // ceiling is created and compared on the next run, so both places must change
                    // together.
                    contour_sum = contour_sum + seg.GetCurve().GetEndPoint(0).X.ToString() + seg.GetCurve().GetEndPoint(0).Y.ToString() + "|";
                }

                // чтобы проконтролировать изменения ВНУТРЕННЕЙ отделки потолка мы добавим в контур проверки еще кое-что.
                // добавим к контуру проверки отметку потолка, которая находится на точке в помещении (?)
                Element cellingoverpoint2;
                try
                {
                    // приводим к классу местоположения
                    LocationPoint locpoi = room_cl.Location as LocationPoint;



                    // ВЫЧИСЛЯЕМ ПОТОЛОК НАД ТОЧКОЙ ПОМЕЩЕНИЯ
                    var cellingoverpoint = new ReferenceIntersector(new ElementCategoryFilter(BuiltInCategory.OST_Ceilings), FindReferenceTarget.All, (View3D)new3Dview);
                    // The ray goes straight up from the room's location point, and the nearest
                    // ceiling hit is treated as this room's ceiling. If nothing is hit, the null
                    // reference throws and the catch skips the room.
                    var cellingoverpointRef = cellingoverpoint.FindNearest(locpoi.Point, new XYZ(0, 0, 1));
                    cellingoverpoint2 = doc.GetElement(cellingoverpointRef.GetReference().ElementId);

                    // что получ потолка над точкой
                    contour_sum = contour_sum + cellingoverpoint2.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble().ToString();

                    // что получ габарита потолка над точкой
                    // ХЗ, что там со скобками в проверке, вроде работает
                    contour_sum = contour_sum + (cellingoverpoint2.get_BoundingBox(null).Min + cellingoverpoint2.get_BoundingBox(null).Max).ToString();



                    // A ceiling created in a different phase from the room is left alone, and the
                    // room is skipped.
                    if (cellingoverpoint2.CreatedPhaseId != room_cl.get_Parameter(BuiltInParameter.ROOM_PHASE).AsElementId())
                        continue; // если обнаруженный потолок содержит другой тип фазы, то чихать на него
                }
                catch
                {
                    continue;
                }

                // определяем последнюю отделку
                string LastInfo = "";

                try
                {
                    // Schema.Lookup gives null while the schema is not registered. GetEntity then
                    // throws and the catch registers the schema.
                    Schema foundSchema_check = Schema.Lookup(new Guid(schemaGuid));
                    Entity ent_знч = sr.GetEntity(foundSchema_check);

                    LastInfo = ent_знч.Get<string>(foundSchema_check.GetField("CeilingInfo"));
                }
                catch
                {
                    // якщо записів очищення Schema ще немає
                    Zalvovik.Finish_Ceiling.CeilingCreatorService.GetOrCreateSchema();

                    // "12345" never equals a built signature, because a built one always ends with
                    // the bounding box text. So a room without a stored value is always rebuilt.
                    LastInfo = "12345";
                }


                if (contour_sum == LastInfo)
                {
                    // если информация о контурах не изменилась, то обрабатывать ничего не нужно. так как и отделка внутренняя не меняется
                    continue;
                }                


                // Добавление потолков в список на удаление старых потолков
                flooorlist.Add(new floor_for_delete
                {
                    upd_room = room_cl,
                    del_floor_id = cellingoverpoint2.Id
                });


                // The old ceiling's type and height above level are kept so the new ceiling
                // matches them.
                the_new_floors_list.Add(new the_new_floors
                {
                    room_cl = room_cl,
                    new_fl_type = (doc.GetElement(cellingoverpoint2.GetTypeId()) as CeilingType),
                    abovelevel = cellingoverpoint2.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).AsDouble()
                });
            }




            #endregion

            #region создание потолков (на основе помещений)

            // Each room gets its own transaction inside the group. A failure rolls back only that
            // room, and the rest continue.
            foreach (var root in the_new_floors_list)
            {

                // для создания потолка нужно: тип, контур, уровень, записать отметку, проставить габариты
                CeilingType ct = root.new_fl_type;  // доступ к типу создаваемого потолка

                // проверка на изменения контуров! 
                string contour_sum = "";

                #region получение данных по помещениям
                // получаем помещение 
                var roo = root.room_cl;

                // получаем уровень помещения
                Level level = roo.Level;    // на этом уровне и зафакапим, потом просто высоту добавим из заначенного!

                // определяем внутренний контур, в котором разместится потолок
                IList<IList<Autodesk.Revit.DB.BoundarySegment>> boundarySegments =
                roo.GetBoundarySegments(new SpatialElementBoundaryOptions());

                // The first loop becomes the ceiling outline; any further loops are cut as
                // openings below.
                IList<Autodesk.Revit.DB.BoundarySegment> segList = boundarySegments.First();

                IList<Curve> curves = new List<Curve>();

                foreach (BoundarySegment seg in segList)
                {
                    curves.Add(seg.GetCurve());
                    // получаем сумму контуров помещения

                    contour_sum = contour_sum + seg.GetCurve().GetEndPoint(0).X.ToString() + seg.GetCurve().GetEndPoint(0).Y.ToString() + "|";
                }
                #endregion

                // создание обшитой петлёй потолка с учетом трансакций
                IList<Curve> sortedCurves = Core.SortCurvesUtils.SortCurves(curves);
                CurveLoop curveLoop = CurveLoop.Create(sortedCurves); // задание контура панели криволинейного контура

                // Создание потолка с обработкой ошибок
                // Для начала создадим трансакцию и обработчик
                var curveLoopList = new List<CurveLoop>() { curveLoop };


                Transaction failureTransaction = new Transaction(doc, "Обновление контуров потолка в помещении " + root.room_cl.Name);

                FailureHandlingOptions failOpt = failureTransaction.GetFailureHandlingOptions();

                MyPreProcessor pre = new MyPreProcessor();
                // причем он ловит сообщения только с типом Warning (для FailuereSeverity.Error все равно не подходит по смыслу!)
                // причем, если флаг ClearAfterRollback не выставить (по умолчанию он false), то при Rollback-е будет не FailureProcessingResult.ProceedWithRollback, а FailureProcessingResult.Continue
                failOpt.SetClearAfterRollback(true);
                failOpt.SetFailuresPreprocessor(pre);
                failureTransaction.SetFailureHandlingOptions(failOpt);
                // дальше идут собственно трансакции
                try
                {
                    failureTransaction.Start();

                    // теперь удаляем старые потолки
                    foreach (floor_for_delete rojj in flooorlist)
                    {
                        try
                        {
                            // Only the ceiling recorded for this room is deleted. A failed delete
                            // is ignored, for example when another room's ray found the same
                            // ceiling and it is already gone.
                            if (rojj.upd_room.Id == roo.Id) doc.Delete(rojj.del_floor_id);
                        }
                        catch { }
                    }


                    // теперь создаем новый потолок на основе верхнего контура
                    Autodesk.Revit.DB.Ceiling celling1 = null;

                    // The ceiling is created on the room's level and then given the stored height
                    // offset, which restores the old elevation.
                    celling1 = Autodesk.Revit.DB.Ceiling.Create(doc, curveLoopList, ct.Id, level.Id);
                    // теперь возвращаем потолку отметку, которая была до этого
                    celling1.get_Parameter(BuiltInParameter.CEILING_HEIGHTABOVELEVEL_PARAM).Set(root.abovelevel);

                    // Regenerate so the openings, and the area and bounding box read next, see the
                    // new ceiling.
                    doc.Regenerate();

                    // если в помещении более одного контура
                    if (boundarySegments.Count > 1)
                    {
                        // обрабатываем все контура кроме первого
                        for (int i1 = 1; i1 < boundarySegments.Count; i1++)
                        {
                            // создаем новый массив
                            CurveArray newarray = new CurveArray();
                            // добавляем в массив контура
                            foreach (BoundarySegment ssegg in boundarySegments[i1])
                            {
                                newarray.Append(ssegg.GetCurve());
                            }

                            // вырезаем отверстия на границе контуров
                            celling1.Document.Create.NewOpening(celling1, newarray, true);
                        }

                    }

                    // после отрисовки потолка от помещения добавляем габарит потолка, любыми путями, так как элемент уже создан и может сослаться на ID
                    contour_sum = contour_sum + celling1.get_Parameter(BuiltInParameter.HOST_AREA_COMPUTED).AsDouble().ToString();

                    contour_sum = contour_sum + (celling1.get_BoundingBox(null).Min + celling1.get_BoundingBox(null).Max).ToString();


                    // This is false while the schema is not registered or the room holds no
                    // entity of it; the schema is then looked up, or built, before the first write.
                    bool ff_ex = CheckStorageExists(roo, schemaGuid);
                    if (ff_ex == false)
                    {
                        // якщо записів про данні таблиці ще немає
                        Schema schema_cre = Zalvovik.Finish_Ceiling.CeilingCreatorService.GetOrCreateSchema();

                        Entity ent_знч = new Entity(schema_cre);

                        ent_знч.Set<string>(schema_cre.GetField("CeilingInfo"), contour_sum);

                        roo.SetEntity(ent_знч);
                    }
                    else
                    {
                        
                        Schema foundSchema_check = Schema.Lookup(new Guid(schemaGuid));
                        Entity ent_знч = new Entity(foundSchema_check);

                        ent_знч.Set< string > (foundSchema_check.GetField("CeilingInfo"),contour_sum);                                                                        

                        // The room's entity is replaced by a fresh one holding only the new
                        // signature.
                        roo.SetEntity(ent_знч);

                       }
                    
                
 





                    contour_sum = "";   // сброс строки контроля информации в помещениях              

                    // Commit with the handling options set above, so MyPreProcessor handles this
                    // transaction's failures.
                    failureTransaction.Commit(failOpt);
                }
                catch
                {
                    // если какие-то ошибки возникли
                    ErrorsList = ErrorsList + "Возникли ошибки в ходе обновления контуров потолка в помещении " + root.room_cl.Name + "\n";
                    // The room is listed in the final dialog, and the loop moves on to the next
                    // room.
                    if (failureTransaction != null) failureTransaction.RollBack();
                }
            }

            #endregion

            #region удаление вспомогательного  3d вида
            // трансакция для удаления временного 3д-вида
            Transaction deleteView3DTransaction2 = new Transaction(doc, "Delete temporary 3d View");
            deleteView3DTransaction2.Start();

            doc.Delete(new3Dview.Id);
            deleteView3DTransaction2.Commit();
            #endregion

            #endregion

            // Assimilate merges view creation, all room updates and view deletion into one undo
            // step.
            transactionGroup.Assimilate();
            // таймер
            stopwatch.Stop();

            TaskDialog.Show("Обновление контуров потолков",
                                "Затрачено времени: " + Convert.ToString(stopwatch.Elapsed.TotalSeconds) + " с.\n" + ErrorsList);

            return Result.Succeeded;
        }

        /// <summary>
        /// True only when the schema is registered and the element holds an entity of it. Any
        /// exception gives false.
        /// </summary>
        private bool CheckStorageExists(Autodesk.Revit.DB.Element elem, String schemaGuid)
        {
            try
            {
                Schema sch = Schema.Lookup(new Guid(schemaGuid));
                Entity entit = elem.GetEntity(sch);

                if (entit.Schema != null) return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// In transactions whose name contains the checked text, the first error deletes all
        /// warnings and rolls back. Warnings met before that error are deleted one by one. In any
        /// other transaction all warnings are deleted and processing continues.
        /// </summary>
        public class MyPreProcessor : IFailuresPreprocessor
        {
            FailureProcessingResult IFailuresPreprocessor.PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                String transactionName = failuresAccessor.GetTransactionName();
                IList<FailureMessageAccessor> fmas = failuresAccessor.GetFailureMessages();

                // No messages means nothing to filter.
                if (fmas.Count == 0) return FailureProcessingResult.Continue;


                // Целенаправленное решение проблемы типа variousProblems Включение/отключение FailureHandlingOptions в зависимости от трансакции 
                if (transactionName.Contains("Обновление контуров потолка в помещении"))
                {
                    foreach (FailureMessageAccessor fma in fmas)
                    {
                        if (fma.GetSeverity() == FailureSeverity.Error)
                        {
                            failuresAccessor.DeleteAllWarnings();
                            // тщательная подготовка к действиям при ошибках
                            return FailureProcessingResult.ProceedWithRollBack;
                        }

                        failuresAccessor.DeleteWarning(fma);
                    }
                }
                else
                {
                    foreach (FailureMessageAccessor fma in fmas)
                    {
                        failuresAccessor.DeleteAllWarnings();
                    }
                }


                return FailureProcessingResult.Continue;
            }
        }

    }
}
