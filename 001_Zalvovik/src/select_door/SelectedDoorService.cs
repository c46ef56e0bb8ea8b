/*
 * Lets a user pick one door in the active Revit model, derives its leaf count, hand, opening size,
 * wall thickness and fire, moisture and glazing options from the model, and keeps the result in
 * one shared DoorInfo object. The constructor does all of the analysis inside a transaction group.
 * It probes geometry by making temporary model edits that are rolled back, and it fills in-memory
 * list, flag and text values whose choices come from XML records stored on every door under one
 * extensible-storage schema. The public Select, Add and Set methods then change those values and
 * call the matching private handlers, which update doorObject and rebuild the description strings.
 * GetState returns a snapshot. ApplyChanges writes doorObject to the door's parameters and stores
 * it again as XML under the same schema, so the next construction reads it back as that door's
 * saved record.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;

namespace select_door
{
    /// <summary>
    /// Holds one door's analysis and its editable choices. The pick happens only in the
    /// constructor, so each door needs a new instance. Every public method called after
    /// construction reads or changes the same doorObject and the private value fields declared
    /// below.
    /// </summary>
    public class SelectedDoorService
    {
        /// <summary>
        /// Kept so that ApplyChanges can reach the active document later. The constructor itself
        /// works through commandData.
        /// </summary>
        public UIApplication rvtUiApp;
        /// <summary>
        /// Shared result object. The constructor's analysis fills it, every handler changes it, and
        /// button1_Click writes it to parameters and serializes it to XML.
        /// </summary>
        public Doors.DoorInfo doorObject;
        /// <summary>
        /// True only when the pick succeeded and the whole analysis ran without an exception,
        /// because the constructor's outer catch resets elid to null.
        /// </summary>
        public bool HasSelectedDoor => elid != null;
        /// <summary>
        /// The picked door and its id. Both are set right after the pick and both are cleared when
        /// anything in the pick-and-analyse block throws.
        /// </summary>
        private Element elem;
        private ElementId elid;

        /// <summary>
        /// Holds a list's items, its current selection and an enabled flag, with no visible control
        /// behind them. Nothing checks that SelectedItem is one of Items, so any value can be
        /// selected.
        /// </summary>
        private sealed class ListBoxValue
        {
            public List<string> Items { get; } = new List<string>();
            public object SelectedItem { get; set; }
            public bool Enabled { get; set; } = true;
            private int _selectedIndex = -1;
            /// <summary>
            /// Setting an index also sets SelectedItem, but only when the index falls inside Items.
            /// An out-of-range index, such as 0 on an empty list, is stored while SelectedItem
            /// keeps its old value, which is null on a fresh list.
            /// </summary>
            public int SelectedIndex
            {
                get => _selectedIndex;
                set
                {
                    _selectedIndex = value;
                    if (value >= 0 && value < Items.Count)
                    {
                        SelectedItem = Items[value];
                    }
                }
            }
        }

        /// <summary>
        /// Holds the fire-rating choices. The constructor seeds them with minute values as strings,
        /// so comboBox1_SelectedIndexChanged can parse the selection with Convert.ToInt32.
        /// </summary>
        private sealed class ComboBoxValue
        {
            public List<string> Items { get; } = new List<string>();
            public object SelectedItem { get; set; }
        }

        private sealed class BoolValue
        {
            public bool Checked { get; set; }
        }

        private sealed class TextValue
        {
            public string Text { get; set; } = string.Empty;
            public bool Enabled { get; set; } = true;
        }

        /// <summary>
        /// One list per choice category. The constructor fills them from stored door records and
        /// from the settings defaults, the Add methods append to them, and GetState returns them
        /// sorted.
        /// </summary>
        private readonly ListBoxValue listBox_material = new ListBoxValue();
        private readonly ListBoxValue listBox_nalichniky = new ListBoxValue();
        private readonly ListBoxValue listBox_dobory = new ListBoxValue();
        private readonly ListBoxValue listBox_zamok = new ListBoxValue();
        private readonly ListBoxValue listBox_cilinder = new ListBoxValue();
        private readonly ListBoxValue listBox_petli = new ListBoxValue();
        private readonly ComboBoxValue comboBox_ei = new ComboBoxValue();
        /// <summary>
        /// Flags read by the handlers. radioButton1 and radioButton2 stand for OutInner 1 and 2,
        /// radioButton4, 5 and 6 for the three otkos options, and checkBox2 to checkBox7 for
        /// glazing, closer, seals, threshold, antipanic and moisture resistance.
        /// </summary>
        private readonly BoolValue radioButton1 = new BoolValue();
        private readonly BoolValue radioButton2 = new BoolValue();
        private readonly BoolValue radioButton4 = new BoolValue();
        private readonly BoolValue radioButton5 = new BoolValue();
        private readonly BoolValue radioButton6 = new BoolValue();
        private readonly BoolValue checkBox2 = new BoolValue();
        private readonly BoolValue checkBox3 = new BoolValue();
        private readonly BoolValue checkBox4 = new BoolValue();
        private readonly BoolValue checkBox5 = new BoolValue();
        private readonly BoolValue checkBox6 = new BoolValue();
        private readonly BoolValue checkBox7 = new BoolValue();
        /// <summary>
        /// Text values that keep these initial captions until a handler overwrites them. label8
        /// starts as EI, and the checkbox handlers append W and S to it. fur, nal and opisanie
        /// rebuild textBox8, textBox9 and textBox_opisanie.
        /// </summary>
        private readonly TextValue label7 = new TextValue { Text = "Огнестойкость:" };
        private readonly TextValue label8 = new TextValue { Text = "EI" };
        private readonly TextValue textBox1 = new TextValue { Text = "Новый тип материала" };
        private readonly TextValue textBox2 = new TextValue { Text = "Добавить новый тип наличников" };
        private readonly TextValue textBox3 = new TextValue { Text = "Добавить новый тип доборов" };
        private readonly TextValue textBox4 = new TextValue { Text = "Добавить новый тип замка" };
        private readonly TextValue textBox5 = new TextValue { Text = "Добавить новый тип циллиндра" };
        private readonly TextValue textBox6 = new TextValue { Text = "Добавить новый тип петель" };
        private readonly TextValue textBox8 = new TextValue { Text = "Фурнитура: " };
        private readonly TextValue textBox9 = new TextValue { Text = "Наличники и доборы: " };
        private readonly TextValue textBox10 = new TextValue { Text = "Примечания" };
        private readonly TextValue textBox_opisanie = new TextValue { Text = "Описане двери: " };
        /// <summary>
        /// Schema id shared by the constructor's reads and by GetOrCreateDoorSchema's writes. Both
        /// must use the same value, or stored records are not found again.
        /// </summary>
        public static string dr_schemaGuid = "196f2a17-0ba6-4b32-8664-d4d086b10722";


        /// <summary>
        /// Runs the whole flow. It gathers lookup data, harvests stored choices from every door,
        /// asks the user to pick a door, and then analyses that door inside a transaction group.
        /// Failures inside the pick-and-analyse block are caught here and leave HasSelectedDoor
        /// false. The steps before the pick are outside that handling, so an exception there
        /// propagates to the caller.
        /// </summary>
        public SelectedDoorService(ExternalCommandData commandData)
        {
            doorObject = new Doors.DoorInfo();
            rvtUiApp = commandData.Application;
            UIApplication uiapp = commandData.Application;
            UIDocument uidoc = uiapp.ActiveUIDocument;
            Document doc = uidoc.Document;
            // Fire ratings in minutes. 30 is preselected until the end of the analysis overwrites
            // the selection with doorObject.Ognestoykost.
            comboBox_ei.Items.AddRange(new[] { "0", "15", "30", "45", "60", "90", "120" });
            comboBox_ei.SelectedItem = "30";
            // Both settings strings are lists separated by '|' with empty entries dropped, so
            // "a||b|" yields [a, b]. A vlagost word found in a room name flags moisture
            // resistance, and a stekl word flags glazing.
            List<string> vlagost = Zalvovik.Settings.Default.vlagost.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<string> stekl = Zalvovik.Settings.Default.stekl.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            // Fallback view family type: the first ViewFamilyType of any family. It is used for
            // the temporary plan only when the loop below finds no floor-plan type without a
            // default template.
            ElementId stair_plan_id = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).FirstElementId();
            foreach (ViewFamilyType viewFamilyType in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
            {
                //перебор типов видов в файле. Если найден план,с темплейтом типа -1, то в переменную добавляется его elemID
                if (viewFamilyType.ViewFamily == ViewFamily.FloorPlan)
                {
                    // A DefaultTemplateId that prints as -1 means the floor-plan type assigns no
                    // view template, so no template is applied to a plan created from it.
                    if (viewFamilyType.DefaultTemplateId.ToString() == "-1")
                    {
                        stair_plan_id = viewFamilyType.Id;
                        break;
                    }
                }
            }
            // Level names are matched later against the wall's top-constraint text to decide
            // whether the wall's base offset may be lowered.
            List<string> levels = new List<string>();
            foreach (Level level in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Levels).OfClass(typeof(Level)))
            {
                levels.Add(level.Name);
            }
            // Reused for every stored record. The harvest loop overwrites it for each door, and
            // after the pick it is overwritten with the picked door's record if that can be read.
            // Its value means something only when doorObjectSpisokDannihExist is true.
            Doors.DoorInfo doorObject_SpisokDannih = new Doors.DoorInfo();
            XmlSerializer xmlSer = new XmlSerializer(typeof(Doors.DoorInfo));
            // Lookup returns null when the schema has not been registered. Reading any door's
            // entity then fails, every door lands in the catch, and the lists end up holding only
            // the settings defaults.
            Schema schema = Schema.Lookup(new Guid(dr_schemaGuid));
            string problemdoors = "";
            int problemdoors_count = 0;
            // Harvests choices from every door instance in the model. Each door's stored XML
            // record adds its six non-null values to the matching lists, skipping values already
            // present, so the lists offer what was used on other doors.
            foreach (FamilyInstance elem in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).OfClass(typeof(FamilyInstance)))
            {
                string dr_storage_string = "";
                try
                {
                    //получаем текстовую запись с сохраннеными данными о двери (по очными, наличниками и доборами) тип строки
                    Entity dr_storage_entity = elem.GetEntity(schema);
                    dr_storage_string = dr_storage_entity.Get<string>(schema.GetField("dr_spisok_dannih"));
                    //получаем класс c данными
                    StringReader streadIdentityDoor = new StringReader(dr_storage_string);
                    doorObject_SpisokDannih = (Doors.DoorInfo)xmlSer.Deserialize(streadIdentityDoor);
                    if (doorObject_SpisokDannih.Material != null)
                    {
                        if (!listBox_material.Items.Contains(doorObject_SpisokDannih.Material)) listBox_material.Items.Add(doorObject_SpisokDannih.Material);
                    }
                    if (doorObject_SpisokDannih.Nalichnik != null)
                    {
                        if (!listBox_nalichniky.Items.Contains(doorObject_SpisokDannih.Nalichnik)) listBox_nalichniky.Items.Add(doorObject_SpisokDannih.Nalichnik);
                    }
                    if (doorObject_SpisokDannih.dobor != null)
                    {
                        if (!listBox_dobory.Items.Contains(doorObject_SpisokDannih.dobor)) listBox_dobory.Items.Add(doorObject_SpisokDannih.dobor);
                    }
                    if (doorObject_SpisokDannih.mechanism != null)
                    {
                        if (!listBox_zamok.Items.Contains(doorObject_SpisokDannih.mechanism)) listBox_zamok.Items.Add(doorObject_SpisokDannih.mechanism);
                    }
                    if (doorObject_SpisokDannih.cilinder != null)
                    {
                        if (!listBox_cilinder.Items.Contains(doorObject_SpisokDannih.cilinder)) listBox_cilinder.Items.Add(doorObject_SpisokDannih.cilinder);
                    }
                    if (doorObject_SpisokDannih.petli != null)
                    {
                        if (!listBox_petli.Items.Contains(doorObject_SpisokDannih.petli)) listBox_petli.Items.Add(doorObject_SpisokDannih.petli);
                    }
                }
                catch
                {
                    // A door without a readable record is counted and its id is appended, and the
                    // loop carries on. The defaults below are still added on that pass.
                    problemdoors += elem.Id.ToString();
                    problemdoors_count++;
                }
                // The settings defaults are added inside the door loop and guarded by Contains.
                // Each appears once, placed after the values of the first door scanned. With no
                // door in the model the lists stay empty.
                if (!listBox_material.Items.Contains(Zalvovik.Settings.Default.dvmat)) listBox_material.Items.Add(Zalvovik.Settings.Default.dvmat);
                if (!listBox_nalichniky.Items.Contains(Zalvovik.Settings.Default.dv_nalichnik)) listBox_nalichniky.Items.Add(Zalvovik.Settings.Default.dv_nalichnik);
                if (!listBox_dobory.Items.Contains(Zalvovik.Settings.Default.dv_dobor)) listBox_dobory.Items.Add(Zalvovik.Settings.Default.dv_dobor);
                if (!listBox_zamok.Items.Contains(Zalvovik.Settings.Default.dv_mechanism)) listBox_zamok.Items.Add(Zalvovik.Settings.Default.dv_mechanism);
                if (!listBox_cilinder.Items.Contains(Zalvovik.Settings.Default.dv_cilinder)) listBox_cilinder.Items.Add(Zalvovik.Settings.Default.dv_cilinder);
                if (!listBox_petli.Items.Contains(Zalvovik.Settings.Default.dv_petli)) listBox_petli.Items.Add(Zalvovik.Settings.Default.dv_petli);
            }
            // Becomes false when the configured phase name differs from the model's last phase.
            // The later blocks then use fixed defaults instead of the room-based rules.
            bool phasecheck = true;
            DoorISelFilter doorSelFilter = new DoorISelFilter();
            // Any exception from here on, including a cancelled pick, ends the analysis. elid is
            // then cleared, so HasSelectedDoor stays false, and any error other than a cancelled
            // pick is shown.
            try
            {
                // Only elements that pass DoorISelFilter can be picked. Pressing Esc raises
                // OperationCanceledException, which the outer catch handles without showing a
                // message.
                Reference r0 = uidoc.Selection.PickObject(ObjectType.Element, doorSelFilter, "Выберите дверь, параметры которой необходимо отредактировать");
                elem = doc.GetElement(r0.ElementId);
                elid = elem.Id;
                bool doorObjectSpisokDannihExist;
                //получаем данные о двери, которые были сохранены раньше, если нет, устанавливаем дефолтные
                doorObjectSpisokDannihExist = true;
                // Reads the picked door's own record. Any exception while reading or deserializing
                // it, including one caused by a null schema, marks the record as missing. Each
                // later block then derives its values instead of copying them.
                try
                {
                    Entity dr_storage_entity = doc.GetElement(elid).GetEntity(schema);
                    StringReader streadIdentityDoor = new StringReader(dr_storage_entity.Get<string>(schema.GetField("dr_spisok_dannih")));
                    doorObject_SpisokDannih = (Doors.DoorInfo)xmlSer.Deserialize(streadIdentityDoor);
                }
                catch
                {
                    doorObjectSpisokDannihExist = false;
                }
                // Groups every transaction below, so Assimilate at the end merges the committed
                // ones into a single undo entry. The temporary plan is created and deleted within
                // the group, and the probing transactions are rolled back.
                using (TransactionGroup analyze_door = new TransactionGroup(doc, "Анализ двери"))
                {
                    analyze_door.Start();
                    // transPolotna is committed and restarted several times. The active view
                    // cannot change while a transaction is open, and each rollback probe below
                    // needs its own Transaction, because only one transaction can be open at a
                    // time.
                    Transaction transPolotna = new Transaction(doc, "Doors");
                    transPolotna.Start();
                    // These casts require the picked element to be a FamilyInstance with a point
                    // location. Otherwise the resulting NullReferenceException ends the analysis
                    // through the outer catch.
                    FamilySymbol famSym = (doc.GetElement(elid) as FamilyInstance).Symbol;
                    XYZ point = (doc.GetElement(elid).Location as LocationPoint).Point;
                    //создаем список параметров, чтобы определить открывание однопольные, двупольные, полуторные
                    List<Parameter> dr_paras = new List<Parameter>();
                    // Instance parameters are added before type parameters, so a matching value on
                    // the instance is tested before one on the type.
                    foreach (Parameter para in doc.GetElement(elid).Parameters)
                    {
                        dr_paras.Add(para);
                    }
                    foreach (Parameter para in famSym.Parameters)
                    {
                        dr_paras.Add(para);
                    }
                    // 4 marks an undetermined leaf count. It stays 4 when no parameter's display
                    // string contains any of the three stems, and a warning is then recorded.
                    doorObject.Polotna = 4;
                    // The first parameter with a matching value decides and ends the loop. Within
                    // one value the stems are tested in this order: single-leaf (1), double-leaf
                    // (2), one-and-a-half (3). Values are lower-cased first, so capitalised text
                    // still matches.
                    foreach (Parameter para in dr_paras)
                    {
                        // AsValueString returns null for parameters with no displayable value.
                        // Those are skipped so that ToLower is never called on null.
                        if (para.AsValueString() == null)
                        {
                            continue;
                        }
                        if (para.AsValueString().ToLower().Contains("однопольн"))
                        {
                            doorObject.Polotna = 1;
                            break;
                        }
                        else
                        {
                            if (para.AsValueString().ToLower().Contains("двупольн"))
                            {
                                doorObject.Polotna = 2;
                                break;
                            }
                            else
                            {
                                if (para.AsValueString().ToLower().Contains("полуторн"))
                                {
                                    doorObject.Polotna = 3;
                                    break;
                                }
                            }
                        }
                    }
                    //выводим предупреждение, если мы не можем определить тип двери
                    if (doorObject.Polotna == 4)
                    {
                        doorObject.Problems += "Не удалось определить количество полотен. " + Environment.NewLine;
                    }
                    //если однопольная или полуторная, то мы создаем временный вид под стадию, с глубиной вида 10см и запускаем анализ положения точек обозначения на геометрической форме,
                    //добиваемся, чтобы толщина вида была равна одному замеру так, чтобы видна была только одна дверь. Ищем в ней самую длинную линию для дальнейшего анализа. В нашем случае, все одинарные двери отображаются,
                    //как набор линий и дуг. Линии - это как раз и есть полотно двери. Дальше мы смотрим по нормали относительно этой линии,
                    //проверяем, идет ли точка от линии в левую сторону или в правую сторону. Если в левую, то дверь правая, если в правую - то левая.
                    if (doorObject.Polotna == 1 | doorObject.Polotna == 3)
                    {

                        //создаем временный план
                        ViewPlan new_plan = ViewPlan.Create(doc, stair_plan_id, doc.GetElement(elid).LevelId);
                        // Cropping is turned off so that the door's plan symbol is not cut off by
                        // the crop region.
                        new_plan.CropBoxActive = false;
                        // The name joins the level id and the door id. View names must be unique,
                        // so a leftover plan with the same name makes this assignment throw and
                        // ends the analysis.
                        new_plan.Name = doc.GetElement(elid).LevelId?.ToString() + " " + doc.GetElement(elid).Id?.ToString();
                        //с помощью этой записи получаем плоскости видов
                        PlanViewRange viewRange = new_plan.GetViewRange();
                        //все плоскости вида поднимаем на высоту двери, как и при анализе всех дверей, чтобы в виде осталось обозначение полотна
                        viewRange.SetOffset(PlanViewPlane.CutPlane, viewRange.GetOffset(PlanViewPlane.CutPlane) + doc.GetElement(elid).get_Parameter(BuiltInParameter.DOOR_HEIGHT).AsDouble());
                        viewRange.SetOffset(PlanViewPlane.TopClipPlane, viewRange.GetOffset(PlanViewPlane.TopClipPlane) + doc.GetElement(elid).get_Parameter(BuiltInParameter.DOOR_HEIGHT).AsDouble());
                        viewRange.SetOffset(PlanViewPlane.BottomClipPlane, viewRange.GetOffset(PlanViewPlane.BottomClipPlane) + doc.GetElement(elid).get_Parameter(BuiltInParameter.DOOR_HEIGHT).AsDouble());
                        viewRange.SetOffset(PlanViewPlane.ViewDepthPlane, viewRange.GetOffset(PlanViewPlane.ViewDepthPlane) + doc.GetElement(elid).get_Parameter(BuiltInParameter.DOOR_HEIGHT).AsDouble());
                        // The same door height, in internal feet, is added to all four planes, so
                        // their spacing is kept. The edited PlanViewRange takes effect only when
                        // SetViewRange applies it to the plan.
                        new_plan.SetViewRange(viewRange);
                        // Committed before the switch, because the active view cannot change
                        // inside a transaction. The previous view is saved so that it can be
                        // restored after the measurement.
                        transPolotna.Commit();
                        View saveView = uidoc.ActiveView;
                        uidoc.ActiveView = new_plan;
                        transPolotna.Start();
                        // Geometry options tied to the temporary plan return the door's plan
                        // representation in that view, which is the set of lines and arcs the
                        // search below walks.
                        Options geomOptions = commandData.Application.Application.Create.NewGeometryOptions();
                        if (geomOptions != null)
                        {
                            geomOptions.View = uidoc.ActiveView;
                        }
                        GeometryElement geomElement = doc.GetElement(elid).get_Geometry(geomOptions); ;
                        // Initial value used when no Line is found: a segment from the location
                        // point to (0, 0, 10). The search below replaces it with the longest Line
                        // among the door's instance geometry.
                        Curve lsCrv = Line.CreateBound(point, new XYZ(0, 0, 10));
                        //Ищем в ней самую длинную линию для дальнейшего анализа
                        foreach (GeometryObject obj in geomElement)
                        {
                            GeometryInstance geomInstance = obj as GeometryInstance;
                            // Reset for each top-level geometry object. A later GeometryInstance's
                            // lines can therefore replace a longer line found in an earlier one.
                            // With a single instance the result is the overall longest line.
                            double helpdouble = 0;
                            if (null != geomInstance)
                            {
                                GeometryElement geomInstanceElement = geomInstance.GetInstanceGeometry();
                                foreach (GeometryObject o2 in geomInstanceElement)
                                {
                                    Line line = o2 as Line;
                                    if (line != null)
                                    {
                                        if (line.Length > helpdouble) { lsCrv = line; helpdouble = line.Length; }
                                    }
                                }
                            }
                        }
                        // Midpoint of the chosen line, moved to the location point's height so
                        // that the direction from the point to it stays horizontal.
                        XYZ p2 = new XYZ(lsCrv.Evaluate(0.5, true).X, lsCrv.Evaluate(0.5, true).Y, point.Z);
                        //создаем линию от точки обозначения до найденной выше линии
                        Line line0 = Line.CreateBound(point, p2);

                        // line0 runs from the location point to the leaf line's midpoint. Crossing
                        // it with +Z gives the horizontal perpendicular n3, and p3 and p4 are
                        // probe points 2 ft either side of the location point along it.
                        XYZ normal1 = line0.Direction.Normalize();
                        var n2 = new XYZ(0, 0, 1); //получаем нормаль к полотну двери
                        var n3 = normal1.CrossProduct(n2);
                        var p3 = point + n3.Multiply(2);
                        var p4 = point + n3.Negate().Multiply(2);
                        Line line_compare = Line.CreateBound(p4, p3);
                        // For each probe point, the distances to both ends of the leaf line are
                        // summed, and the smaller sum marks the side the leaf lies on. With line0
                        // along +X, n3 is (0, -1, 0), so p3 is 2 ft toward -Y and p4 is 2 ft
                        // toward +Y. A leaf lying toward +Y gives n1A < n1B and LeftRight 2.
                        var n1A = p4.DistanceTo(lsCrv.GetEndPoint(0)) + p4.DistanceTo(lsCrv.GetEndPoint(1));
                        var n1B = p3.DistanceTo(lsCrv.GetEndPoint(0)) + p3.DistanceTo(lsCrv.GetEndPoint(1));
                        if (n1A < n1B)
                        {
                            doorObject.LeftRight = 2;
                        }
                        if (n1B < n1A)
                        {
                            doorObject.LeftRight = 1;
                        }
                        // Exact equality, as with a leaf placed symmetrically about line0, leaves
                        // LeftRight at its initial value and records a warning.
                        if (n1B == n1A)
                        {
                            doorObject.Problems += "Не удалось определить ориентацию двери. " + Environment.NewLine;
                        }
                        // The saved view is restored outside any transaction, and then the
                        // temporary plan is deleted in a reopened one. The switch comes first
                        // because the active view cannot be deleted.
                        transPolotna.Commit();
                        uidoc.ActiveView = saveView;
                        transPolotna.Start();
                        doc.Delete(new_plan.Id);
                    }
                    // Closed here so that transError can start its own transaction.
                    transPolotna.Commit();
                    //создаем 3 списка кривых геометрии двери. В первом будет геометрия двери, во втором - геометрия стены без двери, в третьем будет разницей между первыми двормя списками, благодаря чему не будет возможности определить геометрию того, что мы выдернули из стены.
                    //Нетранзакционная идея, открытие транзакции, удаление элемента, анализ геометрии, закрытие транзакции с откатом
                    IList<Curve> curves = new List<Curve>();
                    IList<Curve> curves2 = new List<Curve>();
                    IList<Curve> curvesAnalyze = new List<Curve>();
                    // Probe transaction. The model is edited to expose the opening's edges and
                    // then rolled back, at the end of the try on success and in the catch on
                    // failure, so none of these edits remain.
                    Transaction transError = new Transaction(doc, "Сдвинули вниз");
                    try
                    {
                        transError.Start();
                        // Ungroups every group instance in the model inside the probe, so the
                        // edits below act on ungrouped elements. The rollback restores the groups.
                        foreach (var o in new FilteredElementCollector(doc).OfClass(typeof(GroupType)))
                        {
                            GroupType g = (GroupType)o;
                            if (g.Groups.Size > 0)
                            {
                                foreach (Group g1 in g.Groups)
                                {
                                    g1.UngroupMembers();
                                }
                            }
                        }
                        doc.Regenerate(); //создаем первый список стены с дверью
                        Element wall_element = (doc.GetElement(elid) as FamilyInstance).Host;
                        // Any failure while adjusting the wall is swallowed, so edge collection
                        // continues with whichever edits succeeded.
                        try
                        {
                            // A top offset driven by a global parameter is detached from it first,
                            // before the top offset is set below.
                            if (wall_element.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).GetAssociatedGlobalParameter() != null) wall_element.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).DissociateFromGlobalParameter();
                            bool problemtrim = false;
                            foreach (string levname in levels)
                            {
                                // problemtrim becomes true when the wall's top-constraint display
                                // text contains any level name, for example when the top is tied
                                // to a named level. Only walls without such a match get their base
                                // offset lowered.
                                if (wall_element.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).AsValueString().Contains(levname)) problemtrim = true;
                            }
                            if (problemtrim != true)
                            {
                                // The base offset is lowered by 4 ft (1219.2 mm), so 0 becomes -4
                                // ft. The top offset is set to -4 ft in every case. All of it is
                                // rolled back afterwards.
                                double helpoffset = (wall_element.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble() - 4);
                                wall_element.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).Set(helpoffset);
                            }
                            wall_element.get_Parameter(BuiltInParameter.WALL_TOP_OFFSET).Set(-4);
                            // If the wall's creation phase has a lower sequence number than the
                            // door's, the wall is moved into the door's phase. For example, a wall
                            // in sequence 1 and a door in sequence 2 puts the wall into the door's
                            // phase.
                            if ((doc.GetElement(wall_element.CreatedPhaseId) as Phase).get_Parameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER).AsInteger() < (doc.GetElement(doc.GetElement(elid).CreatedPhaseId) as Phase).get_Parameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER).AsInteger())
                            {
                                wall_element.CreatedPhaseId = doc.GetElement(elid).CreatedPhaseId;
                            }
                        }
                        catch
                        {

                        }
                        // Regenerated so that the geometry read next reflects the edits. Every
                        // geometry object is cast to Solid, and a non-solid object throws, which
                        // sends control to the rollback catch with the lists as filled so far.
                        doc.Regenerate();
                        GeometryElement geoms_wall = wall_element.get_Geometry(new Options());
                        foreach (GeometryObject geom_wall in geoms_wall)
                        {
                            foreach (Edge edg_wall in (geom_wall as Solid).Edges)
                            {
                                curves.Add(edg_wall.AsCurve());
                            }
                        }
                        //удаление двери
                        doc.Delete(doc.GetElement(elid).Id);
                        // Deleting the door and regenerating closes its opening, so the second
                        // edge set describes the wall without the door.
                        doc.Regenerate();
                        //создаем второй список геометрии без двери
                        GeometryElement geoms_wall1 = wall_element.get_Geometry(new Options());
                        foreach (GeometryObject geom_wall1 in geoms_wall1)
                        {
                            foreach (Edge edg_wall1 in (geom_wall1 as Solid).Edges)
                            {
                                curves2.Add(edg_wall1.AsCurve());
                            }
                        }
                        // An edge is kept as part of the opening when no edge of the door-less
                        // wall has a midpoint within Revit's default tolerance of its own. Edges
                        // shared by both states, such as the wall's outer corners, match and are
                        // dropped. Edges that disappear once the door is gone are kept.
                        foreach (Curve curve in curves)
                        {
                            bool check = false;
                            foreach (Curve curve1 in curves2)
                            {
                                if (curve.Evaluate(0.5, true).IsAlmostEqualTo(curve1.Evaluate(0.5, true))) check = true;
                            }
                            if (!check)
                            {
                                curvesAnalyze.Add(curve);
                            }
                        }
                        transError.RollBack(); //откат
                    }
                    catch
                    {
                        if (transError != null)
                        {
                            transError.RollBack();
                        }
                    }
                    finally
                    {
                        if (transError != null)
                        {
                            transError.Dispose();
                        }
                    }
                    // Reopened for the remaining derivations. From here on, the opening edges in
                    // curvesAnalyze are measured against the location point.
                    transPolotna.Start();
                    // геометрия двери: без обработки геометрии получаются не совсем те данные, которые нам нужны
                    // первым делом мы получаем список из всей геометрии, выдернутой из стены. Это геометрия каждого из стен, включая и геометрию дворной коробки
                    // далее мы перебираем каждую из кривых относительно точки обозначения (location point), определяем ту кривую, что ближе всего к точке обозначения
                    // мы хотим ее, как правило, это геометрия дверной коробки
                    // дальше мы ищем те точки кривой, которые дальше всего от точки обозначения. Как правило, это 2 точки одной кривой, от обеих значение прибавляется к доступной ширине проема. Но дверная коробка нас не интересует, потому мы сравниваем
                    // кривые в которых ищем ближайшую - только те, у которой длина кривой соответствует длине кривой ближних 2 точек
                    // Далее мы получим значения z этих 2 точек - одно выше, то второе ниже. Из верхнего мы будет вычитать нижнее 
                    double geombelow = 0;
                    double geomabove = 0;
                    double geombelowdist = 1000;
                    double geomdist_helpvalue = -100;
                    double geomdist_helvaluecurve = 0;
                    // Picks the opening edge whose midpoint is nearest the location point. Its
                    // length becomes the opening width and its midpoint height the lower
                    // reference. The start distance of 1000 ft lets any closer edge qualify. With
                    // no edges, the width and the lower reference stay 0.
                    foreach (Curve curve in curvesAnalyze)
                    {
                        if (point.DistanceTo(curve.Evaluate(0.5, true)) < geombelowdist)
                        {
                            geombelowdist = point.DistanceTo(curve.Evaluate(0.5, true));
                            geomdist_helvaluecurve = curve.Length;
                            geombelow = curve.Evaluate(0.5, true).Z;
                        }
                    }
                    // Finds the endpoint farthest from the location point among all opening edges,
                    // testing end 1 before end 0 of each edge, and takes its height as the upper
                    // reference. Example: point at (0,0,0), nearest edge midpoint at (0,0,0) with
                    // length 3 ft, farthest corner at (1.5,0.25,7). That gives width 3 ft and
                    // height 7 ft.
                    foreach (Curve curve in curvesAnalyze)
                    {
                        if (point.DistanceTo(curve.GetEndPoint(1)) > geomdist_helpvalue)
                        {
                            geomdist_helpvalue = point.DistanceTo(curve.GetEndPoint(1));
                            geomabove = curve.GetEndPoint(1).Z;
                        }
                        if (point.DistanceTo(curve.GetEndPoint(0)) > geomdist_helpvalue)
                        {
                            geomdist_helpvalue = point.DistanceTo(curve.GetEndPoint(0));
                            geomabove = curve.GetEndPoint(0).Z;
                        }
                    }
                    // The height is taken before the millimetre rounding on the next lines, so
                    // ProemHeight and ProemWidth stay in feet, Revit's internal length unit, which
                    // is what ApplyChanges writes.
                    double geomheight = (geomabove - geombelow);
                    geombelow = Math.Round(geombelow * 304.8, 0);
                    geomabove = Math.Round(geomabove * 304.8, 0);
                    string helpstring = geombelow.ToString();
                    doorObject.ProemHeight = geomheight;
                    doorObject.ProemWidth = geomdist_helvaluecurve;



                    // Compares the configured phase name with the name of the last phase in the
                    // model's phase list. A mismatch records a warning and switches the later
                    // blocks to fixed defaults.
                    if(Zalvovik.Settings.Default.phasename != doc.Phases[doc.Phases.Size - 1].Name)
                    {
                        doorObject.Problems += "Дверь не принадлежит к последней в перечне стадии. Получится определить только размер и ориентацию двери";
                        phasecheck = false;
                    }
                    // если дверь принадлежит к стадии и подстадии,
                    // то те дополнительные параметры, что мы определили ранее и сохранили в строке, пропишутся в параметрах.
                    // если дверь не создана на основе шаблона с определенными параметрами, мы запишем дефолтные параметры и попробуем определить те значения, что невозможно определить автоматически
                    if (doorObjectSpisokDannihExist)
                    {
                        // A stored record takes precedence: OutInner and Material are copied as
                        // saved, whatever the value of phasecheck.
                        doorObject.OutInner = doorObject_SpisokDannih.OutInner;
                        doorObject.Material = doorObject_SpisokDannih.Material;
                    }
                    else
                    {
                        if(phasecheck == false)
                        {
                            doorObject.Material = Zalvovik.Settings.Default.dvmat;
                        }
                        else
                        {
                            //если дверь не связана с помещениями, то мы определяем, что она внешняя по умолчанию
                            if (((doc.GetElement(elid) as FamilyInstance).FromRoom == null | (doc.GetElement(elid) as FamilyInstance).ToRoom == null)) //условие - если одно из помещений не определено
                            {
                                // A door missing a room on either side is treated as external and
                                // gets the metal material literal. With both rooms set it is
                                // internal and gets the settings material.
                                doorObject.OutInner = 1; //внешняя
                                doorObject.Material = "металлический"; //металлическая
                            }
                            else
                            {
                                doorObject.OutInner = 2; //внутренняя
                                doorObject.Material = Zalvovik.Settings.Default.dvmat; //деревянная
                            }
                        }
                    }
                    //остекленность (W), пожарная дверь EIWS, EI, доводчик(T), уплотнения в притворах(S), тип наличника, количество наличников, толщину стены, тип и количество доборов

                    //Определяем остекленность и огнестойкость.
                    //остекленность определяется автоматически, стандартная остекленность пропускает свет только при открытии двери. Это автоматически не определить))
                    if (doorObjectSpisokDannihExist)
                    {
                        // The fire rating and threshold come from the stored record when one
                        // exists. Otherwise they are derived from the fire-category parameter,
                        // named in settings, of the rooms on each side.
                        doorObject.Ognestoykost = doorObject_SpisokDannih.Ognestoykost;
                        doorObject.SPorogom = doorObject_SpisokDannih.SPorogom;
                    }
                    else
                    {
                        if(phasecheck == false)
                        {
                            doorObject.Ognestoykost = 0;
                            doorObject.SPorogom = false;
                        }
                        else
                        {
                            // The to-room sets the rating by category: А and Б give 90, with А
                            // also setting the threshold; В1 and В2 give 60; В3 gives 45; В4 gives
                            // 30; anything else leaves 0. The from-room then sets 90 for А or Б,
                            // and for the В categories only raises the value. Example: to-room В3
                            // gives 45, and from-room В1 raises it to 60.
                            doorObject.Ognestoykost = 0;
                            if ((doc.GetElement(elid) as FamilyInstance).ToRoom != null)
                            {
                                // LookupParameter returns null when the room lacks the configured
                                // parameter. The AsString call then throws, and the outer catch
                                // ends the whole analysis.
                                if ((doc.GetElement(elid) as FamilyInstance).ToRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString() == "А")
                                {
                                    doorObject.Ognestoykost = 90;
                                    doorObject.SPorogom = true;
                                }
                                else
                                {
                                    if ((doc.GetElement(elid) as FamilyInstance).ToRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString() == "Б")
                                    {
                                        doorObject.Ognestoykost = 90;
                                    }
                                    else
                                    {
                                        if ((doc.GetElement(elid) as FamilyInstance).ToRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString() == "В1")
                                        {
                                            doorObject.Ognestoykost = 60;
                                        }
                                        else
                                        {
                                            if ((doc.GetElement(elid) as FamilyInstance).ToRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString() == "В2")
                                            {
                                                doorObject.Ognestoykost = 60;
                                            }
                                            else
                                            {
                                                if ((doc.GetElement(elid) as FamilyInstance).ToRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString() == "В3")
                                                {
                                                    doorObject.Ognestoykost = 45;
                                                }
                                                else
                                                {
                                                    if ((doc.GetElement(elid) as FamilyInstance).ToRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString() == "В4")
                                                    {
                                                        doorObject.Ognestoykost = 30;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            if ((doc.GetElement(elid) as FamilyInstance).FromRoom != null)
                            {
                                if ((doc.GetElement(elid) as FamilyInstance).FromRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString() == "А")
                                {
                                    doorObject.Ognestoykost = 90;
                                    doorObject.SPorogom = true;
                                }
                                else
                                {
                                    if ((doc.GetElement(elid) as FamilyInstance).FromRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString() == "Б")
                                    {
                                        doorObject.Ognestoykost = 90;
                                    }
                                    else
                                    {
                                        if ((doc.GetElement(elid) as FamilyInstance).FromRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString() == "В1")
                                        {
                                            // Raising only, never lowering, keeps the stricter of
                                            // the two sides. To-room В1 (60) with from-room В4
                                            // stays 60.
                                            if (doorObject.Ognestoykost < 60) doorObject.Ognestoykost = 60;
                                        }
                                        else
                                        {
                                            if ((doc.GetElement(elid) as FamilyInstance).FromRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString() == "В2")
                                            {
                                                if (doorObject.Ognestoykost < 60) doorObject.Ognestoykost = 60;
                                            }
                                            else
                                            {
                                                if ((doc.GetElement(elid) as FamilyInstance).FromRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString() == "В3")
                                                {
                                                    if (doorObject.Ognestoykost < 45) doorObject.Ognestoykost = 45;
                                                }
                                                else
                                                {
                                                    if ((doc.GetElement(elid) as FamilyInstance).FromRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString() == "В4")
                                                    {
                                                        if (doorObject.Ognestoykost < 30) doorObject.Ognestoykost = 30;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    //Вогнестойкость - также согласно параметрам пожарного отдела
                    if (doorObjectSpisokDannihExist)
                    {
                        // Moisture resistance is copied when a record exists. Otherwise the
                        // phasecheck failure path and the rule below both start from false.
                        doorObject.Vlagostoykost = doorObject_SpisokDannih.Vlagostoykost;
                    }
                    else
                    {
                        if(phasecheck == false)
                        {
                            doorObject.Vlagostoykost = false;
                        }
                        else
                        {
                            // Set when either room's lower-cased name contains any configured
                            // vlagost word. The words themselves are not lower-cased, so only
                            // words stored in lower case can match.
                            doorObject.Vlagostoykost = false;
                            if ((doc.GetElement(elid) as FamilyInstance).ToRoom != null)
                            {
                                foreach (string word in vlagost)
                                {
                                    if ((doc.GetElement(elid) as FamilyInstance).ToRoom.Name.ToLower().Contains(word)) doorObject.Vlagostoykost = true;
                                }
                            }
                            if ((doc.GetElement(elid) as FamilyInstance).FromRoom != null)
                            {
                                foreach (string word in vlagost)
                                {
                                    if ((doc.GetElement(elid) as FamilyInstance).FromRoom.Name.ToLower().Contains(word)) doorObject.Vlagostoykost = true;
                                }
                            }
                        }
                    }
                    //метериал фурнитуры + остекленность + дополнительная фурнитура
                    if (doorObjectSpisokDannihExist)
                    {
                        // Copies the stored record, including Material again, which the earlier
                        // block already set from the same record.
                        doorObject.Material = doorObject_SpisokDannih.Material;
                        doorObject.Osteklennost = doorObject_SpisokDannih.Osteklennost;
                        doorObject.Dovodchik = doorObject_SpisokDannih.Dovodchik;
                        doorObject.UplotneniyaVPritvorah = doorObject_SpisokDannih.UplotneniyaVPritvorah;
                        doorObject.Antipanika = doorObject_SpisokDannih.Antipanika;
                    }
                    else
                    {
                        if(phasecheck == false)
                        {
                            doorObject.Material = Zalvovik.Settings.Default.dvmat;
                            doorObject.Osteklennost = false;
                            doorObject.Dovodchik = false;
                            doorObject.UplotneniyaVPritvorah = false;
                            doorObject.Antipanika = false;
                        }
                        else
                        {
                            // With no stored record, a room name containing any stekl word turns
                            // on glazing, closer, seals and antipanic, and sets the material to
                            // the metal literal, overriding the material chosen earlier. Without a
                            // match these flags keep their initial DoorInfo values.
                            if ((doc.GetElement(elid) as FamilyInstance).ToRoom != null)
                            {
                                foreach (string word in stekl)
                                {
                                    if ((doc.GetElement(elid) as FamilyInstance).ToRoom.Name.ToLower().Contains(word))
                                    {
                                        doorObject.Material = "металлический";
                                        doorObject.Osteklennost = true;
                                        doorObject.Dovodchik = true;
                                        doorObject.UplotneniyaVPritvorah = true;
                                        doorObject.Antipanika = true;
                                    }
                                }
                            }
                            if ((doc.GetElement(elid) as FamilyInstance).FromRoom != null)
                            {
                                foreach (string word in stekl)
                                {
                                    if ((doc.GetElement(elid) as FamilyInstance).FromRoom.Name.ToLower().Contains(word))
                                    {
                                        doorObject.Material = "металлический";
                                        doorObject.Osteklennost = true;
                                        doorObject.Dovodchik = true;
                                        doorObject.UplotneniyaVPritvorah = true;
                                        doorObject.Antipanika = true;
                                    }
                                }
                            }
                        }
                    }
                    //маркировка согласно указаниям пожарного отдела по огнестойким дверям. Ставит вопросительные индексы, чтобы мы могли при необходимости откорректировать
                    if (doorObjectSpisokDannihExist)
                    {
                        // The marking is copied when a record exists. After a failed phase check
                        // it is emptied. Otherwise it is built from the rating and flags derived
                        // above.
                        doorObject.EIWS = doorObject_SpisokDannih.EIWS;
                    }
                    else
                    {
                        if(phasecheck == false)
                        {
                            doorObject.EIWS = "";
                        }
                        else
                        {
                            // Built only for a non-zero rating, by appending to EIWS's current
                            // value: EI, then W when glazed, then S only when glazed and sealed,
                            // then a space and the minutes. Example: rating 60, glazed and sealed
                            // gives "EIWS 60". Rating 30 without glazing gives "EI 30".
                            if (doorObject.Ognestoykost != 0)
                            {
                                doorObject.EIWS += "EI";
                                if (doorObject.Osteklennost)
                                {
                                    doorObject.EIWS += "W";
                                    if (doorObject.UplotneniyaVPritvorah) doorObject.EIWS += "S";
                                }
                                doorObject.EIWS += " " + doorObject.Ognestoykost.ToString();
                            }
                        }
                    }
                    //проверка на врезки в данную стену. Если такие есть, то мы прорежем толщину пола, потолка и кровли одинарной старой сохраненной технологией
                    Element Kladka = (doc.GetElement(elid) as FamilyInstance).Host;
                    // Elements joined to the host wall. When there are any, the wall thickness is
                    // measured from those that the opening actually cuts. Otherwise the host's own
                    // Width is used.
                    ICollection<ElementId> ids = JoinGeometryUtils.GetJoinedElements(doc, Kladka) as List<ElementId>;
                    if (ids.Any())
                    {
                        // Committed so that the probe transaction can start. transPolotna is
                        // restarted once the probe is rolled back.
                        transPolotna.Commit();
                        double strinanya = 0;
                        Transaction transgrinovanie = new Transaction(doc, "Сдвинули вниз");
                        try
                        {
                            transgrinovanie.Start();
                            foreach (var o in new FilteredElementCollector(doc).OfClass(typeof(GroupType)))
                            {
                                GroupType g = (GroupType)o;
                                if (g.Groups.Size > 0)
                                {
                                    foreach (Group g1 in g.Groups)
                                    {
                                        g1.UngroupMembers();
                                    }
                                }
                            }
                            doc.Regenerate();
                            // Only joined walls that are room bounding (parameter value non-zero)
                            // are measured, plus the host itself. Joined floors, roofs and other
                            // categories are ignored.
                            List<ElementId> ids_wall = new List<ElementId>();
                            foreach (ElementId id in ids)
                            {
                                if (Core.Utils.GetValueOfID(doc.GetElement(id).Category.Id) == (int)BuiltInCategory.OST_Walls)
                                {
                                    if (doc.GetElement(id).get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING).AsInteger() != 0) ids_wall.Add(id);
                                }
                            }
                            //добавляем в список элементов, необходимых к трансформации, очную двери
                            ids_wall.Add(Kladka.Id);
                            string helpstring21 = "";
                            // Edge count of each wall's solid before the door is removed, keyed by
                            // wall id. A wall whose geometry yields several objects adds its id
                            // twice, and Dictionary.Add throws. The probe is then rolled back and
                            // the width stays 0.
                            Dictionary<ElementId, int> dictionary = new Dictionary<ElementId, int>();
                            foreach (ElementId id in ids_wall)
                            {
                                GeometryElement geometryElement = doc.GetElement(id).get_Geometry(new Options());
                                foreach (GeometryObject geometryObject in geometryElement)
                                {
                                    dictionary.Add(id, (geometryObject as Solid).Edges.Size);
                                    helpstring21 += " " + id + " " + (geometryObject as Solid).Edges.Size + Environment.NewLine;
                                }
                            }
                            doc.Delete(doc.GetElement(elid).Id);
                            doc.Regenerate();
                            helpstring21 += Environment.NewLine;
                            Dictionary<ElementId, int> dictionary1 = new Dictionary<ElementId, int>();
                            foreach (ElementId id in ids_wall)
                            {
                                GeometryElement geometryElement1 = doc.GetElement(id).get_Geometry(new Options());
                                foreach (GeometryObject geometryObject1 in geometryElement1)
                                {
                                    dictionary1.Add(id, (geometryObject1 as Solid).Edges.Size);
                                    helpstring21 += " " + id + " " + (geometryObject1 as Solid).Edges.Size + Environment.NewLine;
                                }
                            }
                            // A wall whose edge count changed after the door was deleted is one
                            // the opening cut through, and its Width is added. Example: a 200 mm
                            // host and a 50 mm joined lining, both cut, give about 0.82 ft, that
                            // is 250 mm.
                            foreach (KeyValuePair<ElementId, int> pair in dictionary)
                            {
                                foreach (KeyValuePair<ElementId, int> pair1 in dictionary1)
                                {
                                    if (pair.Key == pair1.Key & pair.Value != pair1.Value)
                                    {
                                        strinanya += (doc.GetElement(pair.Key) as Wall).Width;
                                    }
                                }
                            }
                            transgrinovanie.RollBack();
                        }
                        catch
                        {
                            if (transgrinovanie != null)
                            {
                                transgrinovanie.RollBack();
                            }
                        }
                        finally
                        {
                            if (transgrinovanie != null)
                            {
                                transgrinovanie.Dispose();
                            }
                        }
                        // Assigned after the rollback. The sum lives in a local variable, so
                        // undoing the probe's model edits does not affect it.
                        doorObject.WallWidth = strinanya;
                        transPolotna.Start();
                    }
                    else
                    {
                        // With no joined elements, the host's Width is used directly. A host that
                        // is not a Wall makes the cast null, and the analysis then ends through
                        // the outer catch.
                        doorObject.WallWidth = (Kladka as Wall).Width;
                    }
                    // With a stored record, trim types, counts and the otkos option are copied,
                    // and the matching list selections are set. A radio flag is set only when the
                    // option text equals one of the three spellings tested.
                    if (doorObjectSpisokDannihExist)
                    {
                        doorObject.Nalichnik = doorObject_SpisokDannih.Nalichnik;
                        listBox_nalichniky.SelectedItem = doorObject.Nalichnik;
                        doorObject.dobor = doorObject_SpisokDannih.dobor;
                        listBox_dobory.SelectedItem = doorObject.dobor;
                        doorObject.obrabotka_otkosov = doorObject_SpisokDannih.obrabotka_otkosov;
                        if (doorObject.obrabotka_otkosov == "Наличники снаружи и внутри") radioButton4.Checked = true;
                        if (doorObject.obrabotka_otkosov == "Наличники снаружи и внутри, доборы") radioButton5.Checked = true;
                        if (doorObject.obrabotka_otkosov == "Наличники снаружи, внутри отделка откоса") radioButton6.Checked = true;
                        doorObject.kol_doborov = doorObject_SpisokDannih.kol_doborov;
                        doorObject.kol_nalichnikov = doorObject_SpisokDannih.kol_nalichnikov;
                    }
                    else
                    {
                        // Without a record, the thresholds 250 mm and 125 mm are converted to feet
                        // (about 0.820 and 0.410) and compared with WallWidth. Over 250 mm gives
                        // the third otkos option with 3 trims. Over 125 mm and up to 250 mm adds 3
                        // extensions and 5 or 6 trims. Up to 125 mm gives trims on both sides, 5
                        // or 6. A wall of exactly 250 mm falls in the middle band.
                        if (doorObject.Ognestoykost == 0)
                        {
                            if (doorObject.WallWidth > (250.00 / 304.8))
                            {
                                doorObject.Nalichnik = Zalvovik.Settings.Default.dv_nalichnik;
                                doorObject.obrabotka_otkosov = "Наличники снаружи, внутри отделка откоса";
                                doorObject.kol_nalichnikov = 3;
                            }
                            if (doorObject.WallWidth <= (250.00 / 304.8) & doorObject.WallWidth > (125.00 / 304.8))
                            {
                                doorObject.Nalichnik = Zalvovik.Settings.Default.dv_nalichnik;
                                doorObject.dobor = Zalvovik.Settings.Default.dv_dobor;
                                doorObject.obrabotka_otkosov = "Наличники снаружи и внутри, доборы";
                                // The trim count is 5 when the height-to-thickness ratio exceeds
                                // 0.5 and 6 otherwise. Both values are in feet, so a 6.89 ft (2100
                                // mm) opening in a 0.656 ft (200 mm) wall gives about 10.5 and
                                // therefore 5.
                                if ((doorObject.ProemHeight / doorObject.WallWidth) > 0.5) doorObject.kol_nalichnikov = 5; else doorObject.kol_nalichnikov = 6;
                                doorObject.kol_doborov = 3;
                            }
                            if (doorObject.WallWidth <= (125.00 / 304.8))
                            {
                                doorObject.Nalichnik = Zalvovik.Settings.Default.dv_nalichnik;
                                doorObject.obrabotka_otkosov = "Наличники снаружи и внутри";
                                if ((doorObject.ProemHeight / doorObject.WallWidth) > 0.5) doorObject.kol_nalichnikov = 5; else doorObject.kol_nalichnikov = 6;
                            }
                        }
                        else
                        {
                            // Fire-rated doors use the same bands, but the trim and extension
                            // types become the in-kit literal instead of the settings defaults.
                            if (doorObject.WallWidth > (250.00 / 304.8))
                            {
                                doorObject.Nalichnik = "В комплекте двери";
                                doorObject.obrabotka_otkosov = "Наличники снаружи, внутри отделка откоса";
                                doorObject.kol_nalichnikov = 3;
                            }
                            if (doorObject.WallWidth <= (250.00 / 304.8) & doorObject.WallWidth > (125.00 / 304.8))
                            {
                                doorObject.Nalichnik = "В комплекте двери";
                                doorObject.dobor = "В комплекте двери";
                                doorObject.obrabotka_otkosov = "Наличники снаружи и внутри, доборы";
                                if ((doorObject.ProemHeight / doorObject.WallWidth) > 0.5) doorObject.kol_nalichnikov = 5; else doorObject.kol_nalichnikov = 6;
                                doorObject.kol_doborov = 3;
                            }
                            if (doorObject.WallWidth <= (125.00 / 304.8))
                            {
                                doorObject.Nalichnik = "В комплекте двери";
                                doorObject.obrabotka_otkosov = "Наличники снаружи и внутри";
                                if ((doorObject.ProemHeight / doorObject.WallWidth) > 0.5) doorObject.kol_nalichnikov = 5; else doorObject.kol_nalichnikov = 6;
                            }
                        }
                    }
                    //фурнитура
                    if (doorObjectSpisokDannihExist)
                    {
                        // Stored hardware choices are copied and selected in their lists.
                        doorObject.mechanism = doorObject_SpisokDannih.mechanism;
                        listBox_zamok.SelectedItem = doorObject.mechanism;
                        doorObject.cilinder = doorObject_SpisokDannih.cilinder;
                        listBox_cilinder.SelectedItem = doorObject.cilinder;
                        doorObject.petli = doorObject_SpisokDannih.petli;
                        listBox_petli.SelectedItem = doorObject.petli;
                    }
                    else
                    {
                        // Without a record, the first item of each list in insertion order is
                        // chosen. That is a stored value from the first door scanned if it had
                        // one, or else the settings default. On an empty list SelectedItem stays
                        // null, and the ?. makes the door value null.
                        listBox_zamok.SelectedIndex = 0;
                        listBox_cilinder.SelectedIndex = 0;
                        listBox_petli.SelectedIndex = 0;
                        doorObject.mechanism = listBox_zamok.SelectedItem?.ToString();
                        doorObject.cilinder = listBox_cilinder.SelectedItem?.ToString();
                        doorObject.petli = listBox_petli.SelectedItem?.ToString();
                    }

                    //описание
                    opisanie();
                    // The description was rebuilt just above. nal and fur now rebuild the trim and
                    // furniture texts, so all three reflect the finished analysis.
                    nal();
                    fur();
                    // Copies the derived result into the flag and selection values. Flags are only
                    // turned on here, since each starts false.
                    if (doorObject.OutInner == 1) radioButton1.Checked = true;
                    if (doorObject.OutInner == 2) radioButton2.Checked = true;
                    if (doorObject.Material != null) listBox_material.SelectedItem = doorObject.Material;
                    // Selects the rating as text. A value outside the seeded list, such as 50 from
                    // a stored record, is still set, because nothing checks membership.
                    comboBox_ei.SelectedItem = doorObject.Ognestoykost.ToString();
                    if (doorObject.SPorogom) checkBox5.Checked = true;
                    if (doorObject.Vlagostoykost) checkBox7.Checked = true;
                    if (doorObject.Osteklennost) checkBox2.Checked = true;
                    if (doorObject.Dovodchik) checkBox3.Checked = true;
                    if (doorObject.UplotneniyaVPritvorah) checkBox4.Checked = true;
                    if (doorObject.Antipanika) checkBox6.Checked = true;
                    if (doorObject.Primechanie != null) textBox10.Text = doorObject.Primechanie;
                    // Problems gathers warnings from the whole analysis and is shown once, here,
                    // when it is non-null.
                    if (doorObject.Problems != null) TaskDialog.Show("Предупреждение", doorObject.Problems);
                    transPolotna.Commit();
                    // Assimilate merges the group's committed transactions into one undo entry. If
                    // an exception skips this line, disposing the group at the end of the using
                    // block rolls it back.
                    analyze_door.Assimilate();
                }
            }
            catch (Exception ex)
            {
                elid = null;
                elem = null;
                if (!(ex is Autodesk.Revit.Exceptions.OperationCanceledException)) TaskDialog.Show("Предупреждение", ex.Message);
            }
        }


        /// <summary>
        /// Snapshot for a caller. The six choice lists are copied and sorted with the default
        /// string comparer, and the rating list keeps its seeded order. Every selected value is
        /// read from doorObject rather than from the list values, so the snapshot always matches
        /// what ApplyChanges would write.
        /// </summary>
        public SelectedDoorState GetState()
        {
            return new SelectedDoorState
            {
                HasSelectedDoor = HasSelectedDoor,
                Description = textBox_opisanie.Text,
                FurnitureDescription = textBox8.Text,
                TrimDescription = textBox9.Text,
                FireLabel = label8.Text,
                MaterialItems = listBox_material.Items.OrderBy(x => x).ToList(),
                NalichnikItems = listBox_nalichniky.Items.OrderBy(x => x).ToList(),
                DoborItems = listBox_dobory.Items.OrderBy(x => x).ToList(),
                MechanismItems = listBox_zamok.Items.OrderBy(x => x).ToList(),
                CilinderItems = listBox_cilinder.Items.OrderBy(x => x).ToList(),
                PetliItems = listBox_petli.Items.OrderBy(x => x).ToList(),
                FireRatingItems = comboBox_ei.Items.ToList(),
                SelectedMaterial = doorObject.Material,
                SelectedNalichnik = doorObject.Nalichnik,
                SelectedDobor = doorObject.dobor,
                SelectedMechanism = doorObject.mechanism,
                SelectedCilinder = doorObject.cilinder,
                SelectedPetli = doorObject.petli,
                SelectedFireRating = doorObject.Ognestoykost.ToString(),
                OtkosOption = doorObject.obrabotka_otkosov,
                OutInner = doorObject.OutInner,
                IsGlazed = doorObject.Osteklennost,
                HasCloser = doorObject.Dovodchik,
                HasSeal = doorObject.UplotneniyaVPritvorah,
                HasThreshold = doorObject.SPorogom,
                HasAntipanic = doorObject.Antipanika,
                IsWetResistant = doorObject.Vlagostoykost,
                Note = textBox10.Text
            };
        }

        /// <summary>
        /// Blank input is ignored. Otherwise the value is selected without checking that the list
        /// contains it, and the handler copies it to doorObject.Material and rebuilds the
        /// description.
        /// </summary>
        public void SelectMaterial(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            listBox_material.SelectedItem = value;
            listBox1_SelectedIndexChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Same pattern for the trim type. The handler copies the value to doorObject.Nalichnik and
        /// rebuilds the trim text through nal.
        /// </summary>
        public void SelectNalichnik(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            listBox_nalichniky.SelectedItem = value;
            listBox2_SelectedIndexChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Same pattern for the extension type. The handler sets doorObject.dobor and rebuilds the
        /// trim text, which lists the extension only while kol_doborov is above zero.
        /// </summary>
        public void SelectDobor(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            listBox_dobory.SelectedItem = value;
            listBox3_SelectedIndexChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Same pattern for the lock mechanism. The handler sets doorObject.mechanism and rebuilds
        /// the furniture text through fur.
        /// </summary>
        public void SelectMechanism(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            listBox_zamok.SelectedItem = value;
            listBox4_SelectedIndexChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Same pattern for the cylinder. The handler sets doorObject.cilinder and rebuilds the
        /// furniture text.
        /// </summary>
        public void SelectCilinder(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            listBox_cilinder.SelectedItem = value;
            listBox5_SelectedIndexChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Same pattern for the hinges. The handler sets doorObject.petli and rebuilds the
        /// furniture text.
        /// </summary>
        public void SelectPetli(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return;
            listBox_petli.SelectedItem = value;
            listBox6_SelectedIndexChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Appends the value to the material list as given. Unlike the constructor's harvesting, no
        /// duplicate check is made and blank text is accepted. The door's current selection is
        /// unchanged.
        /// </summary>
        public void AddMaterial(string value)
        {
            textBox1.Text = value;
            button3_Click(null, EventArgs.Empty);
        }

        /// <summary>
        /// Appends to the trim list through its add handler, with no duplicate check. The new value
        /// is not selected.
        /// </summary>
        public void AddNalichnik(string value)
        {
            textBox2.Text = value;
            button5_Click(null, EventArgs.Empty);
        }

        /// <summary>
        /// Appends to the extension list through its add handler, with no duplicate check.
        /// </summary>
        public void AddDobor(string value)
        {
            textBox3.Text = value;
            button6_Click(null, EventArgs.Empty);
        }

        /// <summary>
        /// Appends to the lock list through its add handler, with no duplicate check.
        /// </summary>
        public void AddMechanism(string value)
        {
            textBox4.Text = value;
            button7_Click(null, EventArgs.Empty);
        }

        /// <summary>
        /// Appends to the cylinder list through its add handler, with no duplicate check.
        /// </summary>
        public void AddCilinder(string value)
        {
            textBox5.Text = value;
            button8_Click(null, EventArgs.Empty);
        }

        /// <summary>
        /// Appends to the hinge list through its add handler, with no duplicate check.
        /// </summary>
        public void AddPetli(string value)
        {
            textBox6.Text = value;
            button9_Click(null, EventArgs.Empty);
        }

        /// <summary>
        /// Only 1 checks the first flag. Any other value leaves it unchecked, and the handler then
        /// sets OutInner to 2. For example, SetOutInner(0) results in OutInner 2, and the
        /// description is rebuilt either way.
        /// </summary>
        public void SetOutInner(int value)
        {
            radioButton1.Checked = value == 1;
            radioButton2.Checked = value == 2;
            radioButton1_CheckedChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Sets the three otkos flags from the option text. The third flag accepts two spellings.
        /// Only the handler of the checked flag runs, so an unrecognised value clears all three
        /// flags and changes nothing on doorObject.
        /// </summary>
        public void SetOtkosOption(string value)
        {
            radioButton4.Checked = value == "Наличники снаружи и внутри";
            radioButton5.Checked = value == "Наличники снаружи и внутри, доборы";
            radioButton6.Checked = value == "Наличники снаружи, внутри отделка откоса" || value == "Наличники снаружи, внутри отделка как у помещения";
            if (radioButton4.Checked) radioButton4_CheckedChanged(null, EventArgs.Empty);
            if (radioButton5.Checked) radioButton5_CheckedChanged(null, EventArgs.Empty);
            if (radioButton6.Checked) radioButton6_CheckedChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Each flag is set and then its handler runs, in this order. Glazing must come before
        /// seals, because the seal handler reads Osteklennost to decide whether to append S to
        /// label8. Example: from EI, glazed and sealed gives EIW and then EIWS. doorObject.EIWS,
        /// which opisanie prints, is left as the analysis set it. fireRating must parse as an
        /// integer.
        /// </summary>
        public void SetOperationOptions(bool isGlazed, bool hasCloser, bool hasSeal, bool hasThreshold, bool hasAntipanic, bool isWetResistant, string fireRating)
        {
            checkBox2.Checked = isGlazed;
            checkBox2_CheckedChanged(null, EventArgs.Empty);
            checkBox3.Checked = hasCloser;
            checkBox3_CheckedChanged(null, EventArgs.Empty);
            checkBox4.Checked = hasSeal;
            checkBox4_CheckedChanged(null, EventArgs.Empty);
            checkBox5.Checked = hasThreshold;
            checkBox5_CheckedChanged(null, EventArgs.Empty);
            checkBox6.Checked = hasAntipanic;
            checkBox6_CheckedChanged(null, EventArgs.Empty);
            checkBox7.Checked = isWetResistant;
            checkBox7_CheckedChanged(null, EventArgs.Empty);
            comboBox_ei.SelectedItem = fireRating;
            comboBox1_SelectedIndexChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// A null note is stored as empty text. Primechanie is then non-null, so opisanie still
        /// appends the ", " separator with nothing after it.
        /// </summary>
        public void SetNote(string value)
        {
            textBox10.Text = value ?? string.Empty;
            button4_Click(null, EventArgs.Empty);
        }

        /// <summary>
        /// Needs a selected door, which HasSelectedDoor reports. It writes every result parameter
        /// and the stored record in one transaction.
        /// </summary>
        public void ApplyChanges()
        {
            button1_Click(null, EventArgs.Empty);
        }

        private void button2_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// When checked, the option has no extensions: the count goes to 0, the extension values
        /// are disabled, and the trim type becomes the first list item in insertion order, not the
        /// selected one. An empty trim list makes Items[0] throw. When unchecked, the extension
        /// values are re-enabled and the trim type is cleared.
        /// </summary>
        private void radioButton4_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButton4.Checked)
            {
                doorObject.obrabotka_otkosov = "Наличники снаружи и внутри";
                doorObject.kol_doborov = 0;
                listBox_dobory.Enabled = false;
                textBox3.Enabled = false;
                doorObject.Nalichnik = listBox_nalichniky.Items[0].ToString();
                nal();
            }
            else
            {
                listBox_dobory.Enabled = true;
                textBox3.Enabled = true;
                doorObject.Nalichnik = "";
                nal();
            }
        }

        /// <summary>
        /// Runs whatever the flag's state. It takes the first trim and first extension items in
        /// insertion order, sets 3 extensions and selects that extension. Either list being empty
        /// makes Items[0] throw.
        /// </summary>
        private void radioButton5_CheckedChanged(object sender, EventArgs e)
        {
            doorObject.obrabotka_otkosov = "Наличники снаружи и внутри, доборы";
            doorObject.Nalichnik = listBox_nalichniky.Items[0].ToString();
            doorObject.dobor = listBox_dobory.Items[0].ToString();
            doorObject.kol_doborov = 3;
            listBox_dobory.SelectedItem = doorObject.dobor;
            nal();
        }

        /// <summary>
        /// Like the first otkos option, except that it writes the second spelling of the third
        /// option, the one SetOtkosOption also accepts. The extension count goes to 0 and the first
        /// trim item is taken.
        /// </summary>
        private void radioButton6_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButton6.Checked)
            {
                doorObject.obrabotka_otkosov = "Наличники снаружи, внутри отделка как у помещения";
                listBox_dobory.Enabled = false;
                doorObject.kol_doborov = 0;
                textBox3.Enabled = false;
                doorObject.Nalichnik = listBox_nalichniky.Items[0].ToString();
                nal();
            }
            else
            {
                listBox_dobory.Enabled = true;
                textBox3.Enabled = true;
                doorObject.Nalichnik = "";
                nal();
            }
        }

        /// <summary>
        /// Fixed prefix naming two handles and a cylinder cover, then cylinder, mechanism and
        /// hinges, separated by commas. A positive kol_petel appends its count, so with 3 hinges
        /// the text ends in " - 3 шт.". Null values print as empty text.
        /// </summary>
        private void fur()
        {
            textBox8.Text = "Ручка дверная - 2 шт., накладка на цилиндр, " + doorObject.cilinder + ", " + doorObject.mechanism + ", " + doorObject.petli;
            if (doorObject.kol_petel > 0) textBox8.Text += " - " + doorObject.kol_petel.ToString() + " шт.";
        }

        /// <summary>
        /// Type and count joined by "-", plus the extension when its count is positive. Example:
        /// trim X with 5 and extension Y with 3 gives "X-5, Y-3". With 0 extensions it gives "X-5".
        /// </summary>
        private void nal()
        {
            textBox9.Text = doorObject.Nalichnik + "-" + doorObject.kol_nalichnikov.ToString();
            if (doorObject.kol_doborov > 0) textBox9.Text += ", " + doorObject.dobor + "-" + doorObject.kol_doborov.ToString();
        }

        /// <summary>
        /// Rebuilds the description from scratch on each call, appending one phrase per set
        /// property in a fixed order: leaf count, hand, external or internal, material, fire
        /// marking when the rating is above 0, then the boolean options, then the note. Values
        /// outside 1 to 3 or 1 to 2 add nothing. It also refreshes label7 with the rating.
        /// </summary>
        private void opisanie()
        {
            doorObject.Opisanie = "Дверной блок ";
            if (doorObject.Polotna == 1) doorObject.Opisanie += "однопольный, ";
            if (doorObject.Polotna == 2) doorObject.Opisanie += "двупольный, ";
            if (doorObject.Polotna == 3) doorObject.Opisanie += "полуторный, ";
            if (doorObject.LeftRight == 1) doorObject.Opisanie += "левый, ";
            if (doorObject.LeftRight == 2) doorObject.Opisanie += "правый, ";
            if (doorObject.OutInner == 1) doorObject.Opisanie += "внешний, ";
            if (doorObject.OutInner == 2) doorObject.Opisanie += "внутренний, ";
            if (doorObject.Material != null) doorObject.Opisanie += doorObject.Material + ", ";
            if (doorObject.Ognestoykost > 0) { doorObject.Opisanie += "противопожарный, " + doorObject.EIWS + ", "; }
            if (doorObject.SPorogom) doorObject.Opisanie += "с порогом, ";
            if (doorObject.Vlagostoykost) doorObject.Opisanie += "влагостойкий, ";
            if (doorObject.Osteklennost) doorObject.Opisanie += "остекленный, ";
            if (doorObject.Dovodchik) doorObject.Opisanie += "с доводчиком, ";
            if (doorObject.UplotneniyaVPritvorah) doorObject.Opisanie += "с уплотнением в притворах, ";
            // The antipanic phrase has no trailing separator, and the note adds a leading ", ".
            // Without antipanic the text therefore ends in ", " or ", , note".
            if (doorObject.Antipanika) doorObject.Opisanie += "оборудован системой антипаника";
            if (doorObject.Primechanie != null) doorObject.Opisanie += ", " + doorObject.Primechanie;
            label7.Text = "Огнестойкость:\n" + doorObject.Ognestoykost.ToString();
            textBox_opisanie.Text = doorObject.Opisanie;
        }
        

        /// <summary>
        /// Any state other than checked sets OutInner to 2, so clearing both flags still yields an
        /// internal door.
        /// </summary>
        private void radioButton1_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButton1.Checked)
            {
                doorObject.OutInner = 1;
                opisanie();
            }
            else
            {
                doorObject.OutInner = 2;
                opisanie();
            }
        }

        /// <summary>
        /// SelectedItem is non-null here when reached through SelectMaterial, which rejects blank
        /// input before setting it.
        /// </summary>
        private void listBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            doorObject.Material = listBox_material.SelectedItem.ToString();
            opisanie();
        }

        /// <summary>
        /// Copies the note into doorObject so that opisanie appends it to the description.
        /// </summary>
        private void button4_Click(object sender, EventArgs e)
        {
            doorObject.Primechanie = textBox10.Text;
            opisanie();
        }

        /// <summary>
        /// Checking appends W to label8's current text, so it reads EIW only when it was EI.
        /// Unchecking resets it to EI and drops any S as well.
        /// </summary>
        private void checkBox2_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox2.Checked)
            {
                doorObject.Osteklennost = true;
                label8.Text += "W";
                opisanie();
            }
            else
            {
                doorObject.Osteklennost = false;
                label8.Text = "EI";
                opisanie();
            }
        }

        private void checkBox3_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox3.Checked)
            {
                doorObject.Dovodchik = true;
                opisanie();
            }
            else
            {
                doorObject.Dovodchik = false;
                opisanie();
            }
        }

        /// <summary>
        /// S is appended only for a glazed door. Unchecking rebuilds the label as EIW or EI from
        /// the glazing flag.
        /// </summary>
        private void checkBox4_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox4.Checked)
            {
                doorObject.UplotneniyaVPritvorah = true;
                if (doorObject.Osteklennost) label8.Text += "S";
                opisanie();
            }
            else
            {
                doorObject.UplotneniyaVPritvorah = false;
                if (doorObject.Osteklennost) label8.Text = "EIW"; else label8.Text = "EI";
                opisanie();
            }
        }

        private void checkBox5_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox5.Checked)
            {
                doorObject.SPorogom = true;
                opisanie();
            }
            else
            {
                doorObject.SPorogom = false;
                opisanie();
            }
        }

        private void checkBox6_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox6.Checked)
            {
                doorObject.Antipanika = true;
                opisanie();
            }
            else
            {
                doorObject.Antipanika = false;
                opisanie();
            }
        }

        private void checkBox7_CheckedChanged(object sender, EventArgs e)
        {
            if (checkBox7.Checked)
            {
                doorObject.Vlagostoykost = true;
                opisanie();
            }
            else
            {
                doorObject.Vlagostoykost = false;
                opisanie();
            }
        }

        /// <summary>
        /// Parses the selected text as an integer, so "60" becomes 60. A rating of 0 removes the
        /// fire phrase from the description. A non-numeric string throws FormatException, and a
        /// null selection throws before parsing.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            doorObject.Ognestoykost = System.Convert.ToInt32(comboBox_ei.SelectedItem.ToString());
            opisanie();
        }

        /// <summary>
        /// Add handlers append the current text of their text value to the matching list. Each list
        /// is exposed through GetState only.
        /// </summary>
        private void button5_Click(object sender, EventArgs e)
        {
            listBox_nalichniky.Items.Add(textBox2.Text);
        }

        private void button6_Click(object sender, EventArgs e)
        {
            listBox_dobory.Items.Add(textBox3.Text);
        }

        private void button3_Click(object sender, EventArgs e)
        {
            listBox_material.Items.Add(textBox1.Text);
        }

        private void button7_Click(object sender, EventArgs e)
        {
            listBox_zamok.Items.Add(textBox4.Text);
        }

        private void button8_Click(object sender, EventArgs e)
        {
            listBox_cilinder.Items.Add(textBox5.Text);
        }

        private void button9_Click(object sender, EventArgs e)
        {
            listBox_petli.Items.Add(textBox6.Text);
        }

        /// <summary>
        /// Selection handlers copy the selected text into doorObject and rebuild the matching
        /// summary: trim and extension through nal, and lock, cylinder and hinges through fur.
        /// </summary>
        private void listBox2_SelectedIndexChanged(object sender, EventArgs e)
        {
            doorObject.Nalichnik = listBox_nalichniky.SelectedItem.ToString();
            nal();
        }

        private void listBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            doorObject.dobor = listBox_dobory.SelectedItem.ToString();
            nal();
        }

        private void listBox4_SelectedIndexChanged(object sender, EventArgs e)//замок
        {
            doorObject.mechanism = listBox_zamok.SelectedItem.ToString();
            fur();
        }

        private void listBox5_SelectedIndexChanged(object sender, EventArgs e)//цилиндр
        {
            doorObject.cilinder = listBox_cilinder.SelectedItem.ToString();
            fur();
        }

        private void listBox6_SelectedIndexChanged(object sender, EventArgs e)//петли
        {
            doorObject.petli = listBox_petli.SelectedItem.ToString();
            fur();
        }

        /// <summary>
        /// Writes the analysis to the door in one transaction. It needs a selected door, since elid
        /// is null otherwise.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            Document doc = rvtUiApp.ActiveUIDocument.Document;
            Transaction tr = new Transaction(doc, "Внесение изменений в параметры двери Id:" + doc.GetElement(elid).Id?.ToString());
            tr.Start();
            // Each named parameter must exist on the door instance. A missing one makes
            // LookupParameter return null, and the Set call throws before Commit.
            doc.GetElement(elid).LookupParameter("Th_Описание двери").Set(doorObject.Opisanie);
            doc.GetElement(elid).LookupParameter("Th_Проблемы анализа дверей").Set(doorObject.Problems);
            doc.GetElement(elid).LookupParameter("Th_EIWS-XX").Set(doorObject.EIWS);
            // Width, height and wall thickness are passed in feet, Revit's internal length unit.
            doc.GetElement(elid).LookupParameter("Th_Ширина проема").Set(doorObject.ProemWidth); 
            doc.GetElement(elid).LookupParameter("Th_Высота проема").Set(doorObject.ProemHeight); 
            // Converts feet to metres and rounds to two places. A 3 ft by 7 ft opening gives
            // "0.91*2.13=1.95 м²", with the decimal separator taken from the current culture.
            doc.GetElement(elid).LookupParameter("Th_Площадь строительного проема").Set(Math.Round(doorObject.ProemWidth * 0.3048, 2).ToString() + "*" + Math.Round(doorObject.ProemHeight * 0.3048, 2).ToString() + "=" + Math.Round(doorObject.ProemWidth * 0.3048 * doorObject.ProemHeight * 0.3048, 2).ToString() + " м²");
            doc.GetElement(elid).LookupParameter("Th_Толщина стены").Set(doorObject.WallWidth);
            doc.GetElement(elid).LookupParameter("Th_Количество доборов").Set(doorObject.kol_doborov);
            doc.GetElement(elid).LookupParameter("Th_Количество наличников").Set(doorObject.kol_nalichnikov);
            doc.GetElement(elid).LookupParameter("Th_Тип наличника").Set(doorObject.Nalichnik);
            doc.GetElement(elid).LookupParameter("Th_Тип добора").Set(doorObject.dobor);
            doc.GetElement(elid).LookupParameter("Th_Отделка дверного откоса").Set(doorObject.obrabotka_otkosov);
            // Joins the otkos option, the trim and extension with their counts, and the wall
            // thickness rounded to millimetres. A 0.656 ft wall appears as 200.
            doc.GetElement(elid).LookupParameter("Th_Дополнительные элементы проема").Set(doorObject.obrabotka_otkosov + ", " + doorObject.Nalichnik + "-" + doorObject.kol_nalichnikov.ToString() + ", " + doorObject.dobor + "-" + doorObject.kol_doborov.ToString() + ", Толщина стены " + Math.Round(doorObject.WallWidth * 304.8, 0).ToString());
            doc.GetElement(elid).LookupParameter("Th_Дополнительные элементы двери").Set(textBox8.Text);

            // The whole doorObject, including Problems and Opisanie, is serialized to XML and
            // stored in the schema's single string field. The constructor deserializes this string
            // on the next run.
            XmlSerializer xmlSer = new XmlSerializer(typeof(Doors.DoorInfo));
            StringWriter writeActIdentity = new StringWriter();
            xmlSer.Serialize(writeActIdentity, doorObject);
            string spisokdaaaaaaannih = writeActIdentity.ToString();

            Schema schema = GetOrCreateDoorSchema();

            Entity entityes = new Entity(schema);
            entityes.Set(schema.GetField("dr_spisok_dannih"), spisokdaaaaaaannih);
            // SetEntity replaces any earlier entity of this schema on the door, so each door holds
            // only its latest record.
            doc.GetElement(elid).SetEntity(entityes);
            tr.Commit();
        }

        /// <summary>
        /// Returns the registered schema when it exists. Otherwise it builds one with a single
        /// string field that is publicly readable. The field name must match the one the
        /// constructor reads.
        /// </summary>
        private static Schema GetOrCreateDoorSchema()
        {
            Schema schema = Schema.Lookup(new Guid(dr_schemaGuid));
            if (schema != null)
            {
                return schema;
            }

            SchemaBuilder builder = new SchemaBuilder(new Guid(dr_schemaGuid));
            builder.SetReadAccessLevel(AccessLevel.Public);
            builder.AddSimpleField("dr_spisok_dannih", typeof(string));
            builder.SetSchemaName("DoorStorage");
            return builder.Finish();
        }

        private bool CheckStorageExists(Element elem, string sGuid)
        {
            try
            {
                Schema schema = Schema.Lookup(new Guid(sGuid));
                Entity entity = elem.GetEntity(schema);
                if (entity.Schema != null) return true;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Pick filter that accepts only elements whose category id value equals the doors built-in
        /// category. References are never accepted.
        /// </summary>
        public class DoorISelFilter : ISelectionFilter
        {
            public bool AllowElement(Element elem)
            {
                if (Core.Utils.GetValueOfID(elem.Category.Id) == (int)BuiltInCategory.OST_Doors)
                {
                    return true;
                }
                else return false;
            }
            public bool AllowReference(Reference reference, XYZ position) { return false; }
        }

    }
}
