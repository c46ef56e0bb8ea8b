/*
 * Analyses the door instances of a chosen phase and writes the results onto each door: a
 * description, the opening size, the wall thickness, the fire rating, and trim and hardware data.
 * It also keeps a serialized record of these results in extensible storage. The constructor
 * selects the doors and prefills option values from saved settings, and Preparation reports that
 * state. Run takes the user's options and saves them to settings, then processes each selected
 * door in its own transaction, with all of them gathered into one transaction group. For each door
 * it reads any earlier record, finds the leaf count and hand from a temporary plan view, measures
 * the opening from the host wall's edges, derives room-based properties, and finds the wall
 * thickness by a trial deletion that is rolled back. After the loop it optionally calls the door
 * sort and the schedule creation, and it reports progress to a view model that may be passed to
 * Run.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Core.Progress;
using Sort_Doors;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace Doors
{
    /// <summary>
    /// Holds the state shared by the constructor, Preparation and Run: the accepted door ids, the
    /// keyword separator, and small holders for texts, flags, the selection and counters. Run
    /// relies on doorList and commandData1 having been filled by the constructor.
    /// </summary>
    public class DoorAnalysisService
    {
        /// <summary>
        /// Fixed GUID used both to look up and to create the record schema; a later run finds the
        /// stored records only if it uses the same GUID.
        /// </summary>
        public static string dr_schemaGuid = "196f2a17-0ba6-4b32-8664-d4d086b10722";

        public UIApplication rvtUiApp;
        private ExternalCommandData commandData1;
        /// <summary>
        /// Ids of the doors accepted by the constructor's filters. Run iterates exactly this list,
        /// so doors added to the model after construction are not processed.
        /// </summary>
        private System.Collections.Generic.List<ElementId> doorList = new System.Collections.Generic.List<ElementId>();
        /// <summary>
        /// Separator for the keyword lists kept in the vlagost and stekl settings.
        /// </summary>
        private string[] stringSeparators = new string[] { "|" };
        /// <summary>
        /// Level names gathered by Run, which appends to the list on each call without clearing it
        /// first.
        /// </summary>
        private System.Collections.Generic.List<string> LevelsNames = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Set at the start of Run and read by UpdateProgress; when it is null, no progress is
        /// reported.
        /// </summary>
        private OperationProgressViewModel _progress;

        private readonly TextValue label1 = new TextValue();
        private readonly TextValue label2 = new TextValue();
        private readonly TextValue label3 = new TextValue();
        /// <summary>
        /// Prefix passed to the door sort at the end of Run. It starts as Д- and is replaced by
        /// options.SortPrefix, or by an empty string when that is null.
        /// </summary>
        private readonly TextValue textBox1 = new TextValue { Text = "Д-" };
        private readonly TextValue textBox4 = new TextValue();
        private readonly TextValue textBox5 = new TextValue();
        private readonly TextValue textBox6 = new TextValue();
        private readonly TextValue textBox7 = new TextValue();
        private readonly TextValue textBox8 = new TextValue();
        private readonly TextValue textBox9 = new TextValue();
        private readonly TextValue textBox10 = new TextValue();
        private readonly TextValue textBox11 = new TextValue();
        /// <summary>
        /// checkBox1 controls schedule creation, checkBox2 numeric sorting and checkBox3 sorting by
        /// type. All start checked, and Run overwrites them from the options.
        /// </summary>
        private readonly BoolValue checkBox1 = new BoolValue { Checked = true };
        private readonly BoolValue checkBox2 = new BoolValue { Checked = true };
        private readonly BoolValue checkBox3 = new BoolValue { Checked = true };
        /// <summary>
        /// Enabled becomes false when no door passes the filters; Preparation reports this as
        /// CanRun.
        /// </summary>
        private readonly ButtonValue button1 = new ButtonValue();
        /// <summary>
        /// Maximum is the number of accepted doors, and Value counts processed doors for
        /// UpdateProgress.
        /// </summary>
        private readonly ProgressValue progressBar1 = new ProgressValue();
        /// <summary>
        /// Items holds the names of one room's text parameters; SelectedItem names the room
        /// parameter that carries the fire hazard category.
        /// </summary>
        private readonly ComboValue comboBox7 = new ComboValue();

        /// <summary>
        /// Collects the doors to analyse and prefills the option values from saved settings. A door
        /// is accepted only when its exclusion flag is not 1, the display name of its creation
        /// phase equals the saved phase name, and it has a host. The excluded count is all
        /// top-level doors minus the accepted ones: with 12 doors of which 3 fail a filter, the
        /// labels read 9 found and 3 excluded.
        /// </summary>
        public DoorAnalysisService(ExternalCommandData commandData)
        {
            rvtUiApp = commandData.Application;
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Document doc = uiDoc.Document;
            commandData1 = commandData;
            
            // The stage label shows the saved phase name, which is the same name the doors are
            // filtered by below.
            label2.Text = "Стадия: " + Zalvovik.Settings.Default.phasename;
            // SuperComponent == null keeps only top-level instances, so doors nested inside other
            // families are neither analysed nor counted as excluded.
            var allDoors = new System.Collections.Generic.List<FamilyInstance>(new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Doors).WhereElementIsNotElementType().Cast<FamilyInstance>().Where(f => f.SuperComponent == null));
            foreach (FamilyInstance door in allDoors)
            {
                if (door.LookupParameter("Th_Не включать в спецификацию дверей").AsInteger() == 1) continue;
                if (door.get_Parameter(BuiltInParameter.PHASE_CREATED).AsValueString() != Zalvovik.Settings.Default.phasename) continue;
                if (door.Host == null) continue;
                doorList.Add(door.Id);
            }
            // With no accepted doors, the user is warned and button1 is disabled, which
            // Preparation reports as CanRun = false; construction still completes.
            if (!doorList.Any())
            {
                TaskDialog.Show("Предупреждение!", "В проекте не найдено дверей. \nНечего обрабатывать.");
                button1.Enabled = false;
            }
            label1.Text = "Найдено дверей, подходящих для включения в спецификацию: " + doorList.Count;
            label3.Text = "Исключено: " + (allDoors.Count() - doorList.Count);
            progressBar1.Maximum = doorList.Count;
            // The candidate fire category parameters come from the first room the collector
            // returns; only parameters whose data type is text are offered.
            ParameterSet paramSet = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms).FirstElement().Parameters;
            foreach (Parameter parameter in paramSet)
            {
                if (parameter.Definition.GetDataType() == SpecTypeId.String.Text)
                {
                    comboBox7.Items.Add(parameter.Definition.Name);
                }
            }
            // The saved parameter name is selected even if it is not among the listed items;
            // Preparation falls back to the same setting when SelectedItem is null.
            comboBox7.SelectedItem = Zalvovik.Settings.Default.kat_pozh;
            textBox4.Text = Zalvovik.Settings.Default.dvmat.ToString();
            textBox5.Text = Zalvovik.Settings.Default.dv_nalichnik.ToString();
            textBox6.Text = Zalvovik.Settings.Default.dv_dobor.ToString();
            textBox7.Text = Zalvovik.Settings.Default.dv_mechanism.ToString();
            textBox8.Text = Zalvovik.Settings.Default.dv_cilinder.ToString();
            textBox9.Text = Zalvovik.Settings.Default.dv_petli.ToString();
            textBox10.Text = Zalvovik.Settings.Default.vlagost.ToString();
            textBox11.Text = Zalvovik.Settings.Default.stekl.ToString();
        }

        /// <summary>
        /// Builds a new snapshot of the constructor-prepared texts, counts and option values each
        /// time it is read. The parameter list is copied with ToList, so changing the snapshot does
        /// not alter comboBox7.
        /// </summary>
        public DoorAnalysisPreparation Preparation
        {
            get
            {
                return new DoorAnalysisPreparation
                {
                    StageText = label2.Text,
                    FoundDoorsText = label1.Text,
                    ExcludedDoorsText = label3.Text,
                    DoorCount = doorList.Count,
                    FireCategoryParameters = comboBox7.Items.ToList(),
                    SelectedFireCategoryParameter = comboBox7.SelectedItem?.ToString() ?? Zalvovik.Settings.Default.kat_pozh,
                    Material = textBox4.Text,
                    Nalichnik = textBox5.Text,
                    Dobor = textBox6.Text,
                    Mechanism = textBox7.Text,
                    Cilinder = textBox8.Text,
                    Petli = textBox9.Text,
                    WetRoomKeywords = textBox10.Text,
                    GlassRoomKeywords = textBox11.Text,
                    CanRun = button1.Enabled
                };
            }
        }

        /// <summary>
        /// Runs the analysis with the given options. The option values are copied into the holder
        /// fields, written to the settings and saved before any model change, so the next
        /// construction prefills them. The per-door work then reads these settings rather than the
        /// options object.
        /// </summary>
        public void Run(DoorAnalysisOptions options, OperationProgressViewModel progress)
        {
            // Stored first so that UpdateProgress can report during the door loop.
            _progress = progress;
            textBox1.Text = options.SortPrefix ?? string.Empty;
            textBox4.Text = options.Material ?? string.Empty;
            textBox5.Text = options.Nalichnik ?? string.Empty;
            textBox6.Text = options.Dobor ?? string.Empty;
            textBox7.Text = options.Mechanism ?? string.Empty;
            textBox8.Text = options.Cilinder ?? string.Empty;
            textBox9.Text = options.Petli ?? string.Empty;
            textBox10.Text = options.WetRoomKeywords ?? string.Empty;
            textBox11.Text = options.GlassRoomKeywords ?? string.Empty;
            comboBox7.SelectedItem = options.FireCategoryParameter;
            checkBox1.Checked = options.CreateSchedule;
            checkBox2.Checked = options.SortNumbers;
            checkBox3.Checked = options.SortTypes;

            Document doc = rvtUiApp.ActiveUIDocument.Document;
            UIApplication uiApp = commandData1.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            // The schema's single string field carries each door's XML record; it is obtained
            // once, before the transaction group starts.
            Schema drSchema = GetOrCreateDoorSchema();
            Zalvovik.Settings.Default.dvmat = textBox4.Text.ToString();
            Zalvovik.Settings.Default.dv_nalichnik = textBox5.Text.ToString();
            Zalvovik.Settings.Default.dv_dobor = textBox6.Text.ToString();
            Zalvovik.Settings.Default.dv_mechanism = textBox7.Text.ToString();
            Zalvovik.Settings.Default.dv_cilinder = textBox8.Text.ToString();
            Zalvovik.Settings.Default.dv_petli = textBox9.Text.ToString();
            Zalvovik.Settings.Default.vlagost = textBox10.Text.ToString();
            Zalvovik.Settings.Default.stekl = textBox11.Text.ToString();
            Zalvovik.Settings.Default.kat_pozh = comboBox7.SelectedItem.ToString();
            Zalvovik.Settings.Default.Save();
            button1.Text = "Идет обработка...";
            progressBar1.Visible = true;
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            // Picks the first floor-plan view type whose default template id is -1, meaning none
            // is assigned. If none qualifies, the first view family type of any kind stays
            // selected for the temporary plans.
            var viewFamTypid = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).FirstElementId();
            foreach (var element in new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)))
            {
                if ((element as ViewFamilyType).ViewFamily == ViewFamily.FloorPlan)
                {
                    if ((element as ViewFamilyType).DefaultTemplateId.ToString() == "-1")
                    {
                        viewFamTypid = element.Id;
                        break;
                    }
                }
            }
            // Keywords are separated by |, and empty entries are dropped, so the text a|b||c gives
            // the three keywords a, b and c.
            var stringarrzazaglushki = Zalvovik.Settings.Default.vlagost.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries).ToList();
            var stringstekl = Zalvovik.Settings.Default.stekl.Split(stringSeparators, StringSplitOptions.RemoveEmptyEntries).ToList();
            foreach (Level element in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Levels).OfClass(typeof(Level)))
            {
                LevelsNames.Add(element.Name);
            }
            // info is reused across doors. OldData is reset for each door and becomes true only
            // when this door's own record was read, so a value left over from another door is
            // never applied.
            var info = new DoorInfo();
            var serializer = new XmlSerializer(typeof(DoorInfo));
            // All per-door transactions run inside this group, which is assimilated at the end so
            // the whole analysis forms one undoable operation.
            using (TransactionGroup transg = new TransactionGroup(doc, "Ведомость заполнения дверных проемов"))
            {
                transg.Start();
                foreach (ElementId elem in doorList)
                {
                    // Any failure while reading the stored entity or parsing its XML is swallowed,
                    // and the door is then analysed from scratch with OldData false.
                    bool OldData = false;
                    Transaction trans1 = new Transaction(doc, "Doors");
                    trans1.Start();
                    try
                    {
                        Entity dr_poluch_spis = doc.GetElement(elem).GetEntity(drSchema);
                        string zapros = dr_poluch_spis.Get<string>(drSchema.GetField("dr_spisok_dannih"));
                        var def = new StringReader(zapros);
                        info = (DoorInfo)serializer.Deserialize(def);
                        OldData = true;
                    }
                    catch
                    {
                    }

                    // Instance parameters are collected before type parameters, so a leaf-count
                    // word on the instance wins over one on the type.
                    Element doorType = (doc.GetElement(elem) as FamilyInstance).Symbol;
                    DoorInfo doorInfo = new DoorInfo();
                    // The door's insertion point serves as the centre for the handedness test.
                    XYZ doorCentr = (doc.GetElement(elem).Location as LocationPoint).Point;
                    System.Collections.Generic.List<Parameter> parameters = new System.Collections.Generic.List<Parameter>();
                    foreach (Parameter parameter in doc.GetElement(elem).Parameters)
                    {
                        parameters.Add(parameter);
                    }
                    foreach (Parameter parameter in doorType.Parameters)
                    {
                        parameters.Add(parameter);
                    }
                    // Polotna is 1 for single-leaf, 2 for double-leaf, 3 for one-and-a-half-leaf
                    // and 4 for undetermined. The first parameter whose lower-cased display value
                    // contains one of the three word stems decides the value, and the scan stops
                    // there.
                    doorInfo.Polotna = 4;
                    foreach (Parameter param in parameters)
                    {
                        if (param.AsValueString() == null) continue;
                        if (param.AsValueString().ToLower().Contains("однопольн")) { doorInfo.Polotna = 1; break; }
                        if (param.AsValueString().ToLower().Contains("двупольн")) { doorInfo.Polotna = 2; break; }
                        if (param.AsValueString().ToLower().Contains("полуторн")) { doorInfo.Polotna = 3; break; }
                    }
                    if (doorInfo.Polotna == 4)
                    {
                        doorInfo.Problems += "Не удалось определить количество полотен. ";
                    }
                    // Handedness is determined only for single-leaf and one-and-a-half-leaf doors;
                    // double-leaf and undetermined doors leave LeftRight unset here.
                    if (doorInfo.Polotna == 1 | doorInfo.Polotna == 3) //Определяю ориентацию полотна
                    {
                        // A temporary plan is created on the door's level and named from the level
                        // id and the door id, so each door gets a distinct view name; the plan is
                        // deleted at the end of this block.
                        ViewPlan viewPlan = ViewPlan.Create(doc, viewFamTypid, doc.GetElement(elem).LevelId);
                        viewPlan.CropBoxActive = false;
                        viewPlan.Name = doc.GetElement(elem).LevelId?.ToString() + " " + doc.GetElement(elem).Id?.ToString();
                        PlanViewRange viewRange = viewPlan.GetViewRange();
                        // All four view range planes are raised by the door's DOOR_HEIGHT value,
                        // relative to the offsets the view type gave the new plan.
                        viewRange.SetOffset(PlanViewPlane.TopClipPlane, viewRange.GetOffset(PlanViewPlane.TopClipPlane) +
                                                                        doc.GetElement(elem)
                                                                            .get_Parameter(BuiltInParameter.DOOR_HEIGHT)
                                                                            .AsDouble());
                        viewRange.SetOffset(PlanViewPlane.CutPlane, viewRange.GetOffset(PlanViewPlane.CutPlane) +
                                                                    doc.GetElement(elem)
                                                                        .get_Parameter(BuiltInParameter.DOOR_HEIGHT)
                                                                        .AsDouble());
                        viewRange.SetOffset(PlanViewPlane.ViewDepthPlane, viewRange.GetOffset(PlanViewPlane.ViewDepthPlane) +
                                                                     doc.GetElement(elem)
                                                                         .get_Parameter(BuiltInParameter.DOOR_HEIGHT)
                                                                         .AsDouble());
                        viewRange.SetOffset(PlanViewPlane.BottomClipPlane, viewRange.GetOffset((PlanViewPlane.BottomClipPlane)) +
                                                                           doc.GetElement(elem)
                                                                               .get_Parameter(BuiltInParameter
                                                                                   .DOOR_HEIGHT).AsDouble());
                        viewPlan.SetViewRange(viewRange);
                        // The transaction is committed before the active view switches to the new
                        // plan and is restarted afterwards, so the plan exists in the model and no
                        // transaction is open while the view changes.
                        trans1.Commit();
                        View av = uiDoc.ActiveView;
                        uiDoc.ActiveView = viewPlan;
                        trans1.Start();
                        // Geometry is requested for the active temporary plan with non-visible
                        // objects excluded, so only what that view shows takes part in the line
                        // search.
                        Options opt = commandData1.Application.Application.Create.NewGeometryOptions();
                        if (opt != null)
                        {
                            opt.View = uiDoc.ActiveView;
                            opt.IncludeNonVisibleObjects = false;
                        }
                        GeometryElement geom = doc.GetElement(elem).get_Geometry(opt);
                        // Fallback used if no line is found: a line from the door centre to the
                        // point (0, 0, 10).
                        Curve leinia = Line.CreateBound(doorCentr, new XYZ(0, 0, 10));
                        // prox restarts at zero for each top-level geometry object, so leinia ends
                        // as the longest line of the last GeometryInstance that contains a line.
                        // Objects other than geometry instances, and curves other than lines, are
                        // ignored.
                        foreach (GeometryObject go in geom)
                        {
                            GeometryInstance giem = go as GeometryInstance;
                            var prox = 0.0;
                            if (null != giem)
                            {
                                GeometryElement geomInst = giem.GetInstanceGeometry();
                                foreach (GeometryObject geo in geomInst)
                                {
                                    Line line = geo as Line;
                                    if (line != null)
                                    {
                                        if (line.Length > prox) { leinia = line; prox = line.Length; }
                                    }
                                }
                            }
                        }
                        // The line's midpoint is projected to the door centre's height, and the
                        // direction towards it is turned 90° by a cross product with the Z axis.
                        // Probes 2 feet to each side are compared by their summed distance to the
                        // line's ends. Example: a midpoint along +X gives a perpendicular of -Y,
                        // so point1 lies at -2 Y and point2 at +2 Y; a line lying towards +Y makes
                        // sec1pol smaller and sets LeftRight = 2.
                        var tochkauniz = new XYZ(leinia.Evaluate(0.5, true).X, leinia.Evaluate(0.5, true).Y, doorCentr.Z);
                        var linia = Line.CreateBound(doorCentr, tochkauniz);
                        var startvectorlin = linia.Direction.Normalize();
                        var stvecnap = new XYZ(0, 0, 1);
                        XYZ sechenie = startvectorlin.CrossProduct(stvecnap);
                        XYZ point1 = doorCentr + sechenie * 2;
                        XYZ point2 = doorCentr + sechenie.Negate() * 2;
                        Line linsech = Line.CreateBound(point2, point1);
                        double sec1pol = point2.DistanceTo(leinia.GetEndPoint(0)) + point2.DistanceTo(leinia.GetEndPoint(1));
                        double sec2pol = point1.DistanceTo(leinia.GetEndPoint(0)) + point1.DistanceTo(leinia.GetEndPoint(1));
                        if (sec1pol < sec2pol) doorInfo.LeftRight = 2;
                        if (sec2pol < sec1pol) doorInfo.LeftRight = 1;
                        // Exactly equal sums, as with a line symmetric about the perpendicular,
                        // leave LeftRight unset and add a problem note.
                        if (sec2pol == sec1pol) doorInfo.Problems += "Не удалось определить ориентацию двери. ";
                        // The previous view is restored with no transaction open; the transaction
                        // is then reopened so the temporary plan can be deleted.
                        trans1.Commit();
                        uiDoc.ActiveView = av;
                        trans1.Start();
                        doc.Delete(viewPlan.Id);
                    }

                    FamilyInstance inst1 = doc.GetElement(elem) as FamilyInstance;
                    // The opening is measured on the host wall. The largest distance from the
                    // centroid of the door's bounding-box solid to any edge end, enlarged by 1%,
                    // bounds the wall edges to keep. For a 1 × 0.3 × 2.2 ft box, that distance is
                    // about 1.218 ft and becomes about 1.230 ft.
                    var solid = Core.Utils.CreateSolidFromBoundingBox(doc.GetElement(elem).get_BoundingBox(null));
                    XYZ centr = solid.ComputeCentroid();
                    double maxrasst = 0;
                    foreach (Edge ed in solid.Edges)
                    {
                        Curve cu = ed.AsCurve();
                        if (centr.DistanceTo(cu.GetEndPoint(0)) > maxrasst) maxrasst = centr.DistanceTo(cu.GetEndPoint(0));
                        if (centr.DistanceTo(cu.GetEndPoint(1)) > maxrasst) maxrasst = centr.DistanceTo(cu.GetEndPoint(1));
                    }
                    maxrasst *= 1.01;
                    Solid walla = null;
                    // Only the last Solid among the wall's geometry objects is kept; other object
                    // kinds are skipped.
                    foreach (GeometryObject wl in inst1.Host.get_Geometry(new Options()))
                    {
                        if (null == (wl as Solid)) continue;
                        walla = wl as Solid;
                    }
                    var walledges = walla.Edges;
                    var curvelist = new System.Collections.Generic.List<Curve>();
                    foreach (Edge we in walledges)
                    {
                        Curve wcu = we.AsCurve();
                        if (centr.DistanceTo(wcu.GetEndPoint(0)) <= maxrasst & centr.DistanceTo(wcu.GetEndPoint(1)) <= maxrasst) curvelist.Add(wcu);
                    }
                    double minZ = Double.MaxValue;
                    double maxZ = Double.MinValue;
                    double maxlin = 0;
                    // The opening height is the spread of the kept edges' midpoint Z values, and
                    // the opening width is the longest exactly horizontal line among those edges,
                    // both in feet.
                    foreach (Curve crv in curvelist)
                    {
                        XYZ mp = crv.Evaluate(0.5, true);
                        if (mp.Z > maxZ) maxZ = mp.Z;
                        if (mp.Z < minZ) minZ = mp.Z;
                        Line inlin = crv as Line;
                        if (inlin != null)
                        {
                            if (Math.Abs(inlin.Direction.Z) == 0d & inlin.Length > maxlin) maxlin = inlin.Length;
                        }
                    }

                    double visota = maxZ - minZ;
                    // The Z extremes are converted from feet to whole millimetres and formatted as
                    // signed metre levels with three decimals; for example, 9.8425 ft becomes 3000
                    // mm and the text +3.000.
                    minZ = Math.Round(minZ * 304.8, 0);
                    maxZ = Math.Round(maxZ * 304.8, 0);
                    String highcompare = "";
                    String highcomparemax = "";
                    if (minZ > 0) highcompare = "+" + ((minZ / 1000).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                    if (minZ < 0) highcompare = "-" + ((minZ / 1000).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                    if (minZ == 0) highcompare = "±" + ((minZ / 1000).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                    if (maxZ > 0) highcomparemax = "+" + ((maxZ / 1000).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                    if (maxZ < 0) highcomparemax = "-" + ((maxZ / 1000).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                    if (maxZ == 0) highcomparemax = "±" + ((maxZ / 1000).ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
                    doorInfo.ProemHeight = visota;
                    doorInfo.ProemWidth = maxlin;
                    // FromRoom and ToRoom report rooms in the last phase of the project. For that
                    // reason, room-based analysis only runs when the chosen phase is the last one
                    // in doc.Phases; otherwise only size, orientation and wall are written.
                    if (Zalvovik.Settings.Default.phasename != doc.Phases[doc.Phases.Size - 1].Name)
                    {
                        doorInfo.Problems += "Дверь не принадлежит к последней в перечне стадии. Получится определить только размер и ориентацию двери";
                    }
                    else
                    {
                        // A door with no room on either side counts as exterior and is set to
                        // metal; with rooms on both sides it is interior and takes its material
                        // from the settings.
                        if (((doc.GetElement(elem) as FamilyInstance).FromRoom == null) |
                            ((doc.GetElement(elem) as FamilyInstance).ToRoom == null))
                        { doorInfo.OutInner = 1; doorInfo.Material = "металлический"; }
                        else { doorInfo.OutInner = 2; doorInfo.Material = Zalvovik.Settings.Default.dvmat; }

                        // The fire rating comes from the hazard category held in the room
                        // parameter named in the settings: А gives 90 plus a threshold, Б gives
                        // 90, В1 and В2 give 60, В3 gives 45, В4 gives 30, and anything else gives
                        // 0. ToRoom sets the value and FromRoom can only raise it, so ToRoom В3
                        // with FromRoom В1 ends at 60.
                        doorInfo.Ognestoykost = 0;
                        if ((doc.GetElement(elem) as FamilyInstance).ToRoom != null)
                        {
                            switch ((doc.GetElement(elem) as FamilyInstance).ToRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString())
                            {
                                case "А":
                                    doorInfo.Ognestoykost = 90; doorInfo.SPorogom = true;break;
                                case "Б":
                                    doorInfo.Ognestoykost = 90;break;
                                case "В1":
                                    doorInfo.Ognestoykost = 60; break;
                                case "В2":
                                    doorInfo.Ognestoykost = 60; break;
                                case "В3":
                                    doorInfo.Ognestoykost = 45; break;
                                case "В4":
                                    doorInfo.Ognestoykost = 30; break;
                                default: break;
                            }
                        }
                        if ((doc.GetElement(elem) as FamilyInstance).FromRoom != null)
                        {
                            switch ((doc.GetElement(elem) as FamilyInstance).FromRoom.LookupParameter(Zalvovik.Settings.Default.kat_pozh).AsString())
                            {
                                case "А":
                                    doorInfo.Ognestoykost = 90; doorInfo.SPorogom = true; break;
                                case "Б":
                                    doorInfo.Ognestoykost = 90; break;
                                case "В1":
                                    if (doorInfo.Ognestoykost < 60) doorInfo.Ognestoykost = 60; break;
                                case "В2":
                                    if (doorInfo.Ognestoykost < 60) doorInfo.Ognestoykost = 60; break;
                                case "В3":
                                    if (doorInfo.Ognestoykost < 45) doorInfo.Ognestoykost = 45; break;
                                case "В4":
                                    if (doorInfo.Ognestoykost < 30) doorInfo.Ognestoykost = 30; break;
                                default: break;
                            }
                        }
                        // If either room's lower-cased name contains any moisture keyword, the
                        // door is marked moisture resistant.
                        if ((doc.GetElement(elem) as FamilyInstance).ToRoom != null)
                        {
                            foreach (var v in stringarrzazaglushki)
                            {
                                if ((doc.GetElement(elem) as FamilyInstance).ToRoom.Name.ToLower().Contains(v))
                                    doorInfo.Vlagostoykost = true;
                            }
                        }
                        if ((doc.GetElement(elem) as FamilyInstance).FromRoom != null)
                        {
                            foreach (var v in stringarrzazaglushki)
                            {
                                if ((doc.GetElement(elem) as FamilyInstance).FromRoom.Name.ToLower().Contains(v))
                                    doorInfo.Vlagostoykost = true;
                            }
                        }
                        // A glazing keyword found in either room's name sets metal plus glazing,
                        // closer, seals and anti-panic together, overriding the material chosen
                        // above.
                        if ((doc.GetElement(elem) as FamilyInstance).ToRoom != null)
                        {
                            foreach (var v in stringstekl)
                            {
                                if ((doc.GetElement(elem) as FamilyInstance).ToRoom.Name.ToLower().Contains(v))
                                {
                                    doorInfo.Material = "металлический";
                                    doorInfo.Osteklennost = true;
                                    doorInfo.Dovodchik = true;
                                    doorInfo.UplotneniyaVPritvorah = true;
                                    doorInfo.Antipanika = true;
                                }
                            }
                        }
                        if ((doc.GetElement(elem) as FamilyInstance).FromRoom != null)
                        {
                            foreach (var v in stringstekl)
                            {
                                if ((doc.GetElement(elem) as FamilyInstance).FromRoom.Name.ToLower().Contains(v))
                                {
                                    doorInfo.Material = "металлический";
                                    doorInfo.Osteklennost = true;
                                    doorInfo.Dovodchik = true;
                                    doorInfo.UplotneniyaVPritvorah = true;
                                    doorInfo.Antipanika = true;
                                }
                            }
                        }
                        // The EIWS mark is built only for fire-rated doors: EI, then W when glazed
                        // and S when seals are also set, followed by a space and the rating. A
                        // glazed door rated 60 gets EIWS 60.
                        if (doorInfo.Ognestoykost != 0)
                        {
                            doorInfo.EIWS += "EI";
                            if (doorInfo.Osteklennost)
                            {
                                doorInfo.EIWS += "W";
                                if (doorInfo.UplotneniyaVPritvorah) doorInfo.EIWS += "S";
                            }

                            doorInfo.EIWS += " " + doorInfo.Ognestoykost;
                        }
                    }

                    // When the host wall has joined elements, the thickness is summed over those
                    // whose solids change when the door is removed; otherwise it is the host
                    // wall's own Width.
                    var wall = (doc.GetElement(elem) as FamilyInstance).Host;
                    var join = JoinGeometryUtils.GetJoinedElements(doc, wall) as System.Collections.Generic.List<ElementId>;
                    if (join.Any())
                    {
                        // trans1 is committed so this separate transaction can open, and it is
                        // restarted once the measurement is done.
                        trans1.Commit();
                        double unionWidth = 0;
                        Transaction trans = new Transaction(doc, "Сдвинули вниз");
                        try
                        {
                            trans.Start();
                            // Every group in the document is ungrouped inside this transaction,
                            // which is rolled back, so the groups return afterwards.
                            foreach (var item in new FilteredElementCollector(doc).OfClass(typeof(GroupType)))
                            {
                                GroupType groupType = (GroupType)item;
                                if (groupType.Groups.Size > 0)
                                {
                                    foreach (Group instance in groupType.Groups)
                                    {
                                        instance.UngroupMembers();
                                    }
                                }
                            }

                            doc.Regenerate();
                            var allelements = new System.Collections.Generic.List<ElementId>();
                            foreach (var element in join)
                            {
                                // Only joined elements of the checked category whose room-bounding
                                // parameter is non-zero are compared, together with the host wall.
                                if (Core.Utils.GetValueOfID(doc.GetElement(element).Category.Id) == -2000011)
                                {
                                    if (doc.GetElement(element).get_Parameter(BuiltInParameter.WALL_ATTR_ROOM_BOUNDING)
                                        .AsInteger() != 0)
                                        allelements.Add(element);
                                }
                            }

                            allelements.Add(wall.Id);
                            var texxt = "";
                            var statya = new System.Collections.Generic.Dictionary<ElementId, int>();
                            
                            // The edge counts of each element's solids are recorded, the door is
                            // deleted and the model regenerated, and the counts are taken again.
                            // An element whose count differs is treated as cut by the door, and
                            // its Width is added. A 200 mm host joined to a 50 mm lining, where
                            // both change, gives about 0.820 ft.
                            foreach (var element in allelements)
                            {
                                var geom = doc.GetElement(element).get_Geometry(new Options());
                                foreach (var geometryObj in geom)
                                {
                                    statya.Add(element, (geometryObj as Solid).Edges.Size);
                                    texxt = texxt + element + " " + (geometryObj as Solid).Edges.Size +
                                            Environment.NewLine;
                                }
                            }

                            doc.Delete(doc.GetElement(elem).Id);
                            doc.Regenerate();
                            texxt = texxt + Environment.NewLine;
                            var statya2 = new System.Collections.Generic.Dictionary<ElementId, int>();
                            foreach (var element in allelements)
                            {
                                var geom = doc.GetElement(element).get_Geometry(new Options());
                                foreach (var geometryObj in geom)
                                {
                                    statya2.Add(element, (geometryObj as Solid).Edges.Size);
                                    texxt = texxt + element + " " + (geometryObj as Solid).Edges.Size +
                                            Environment.NewLine;
                                }
                            }

                            foreach (var statyaItem in statya)
                            {
                                foreach (var statya2Item in statya2)
                                {
                                    if (statyaItem.Key == statya2Item.Key & statyaItem.Value != statya2Item.Value)
                                    {
                                        unionWidth += (doc.GetElement(statyaItem.Key) as Wall).Width;
                                    }
                                }
                            }

                            // Rolling back undoes the ungrouping and the deletion; only the
                            // computed sum remains.
                            trans.RollBack();
                        }
                        catch
                        {
                            // On any exception the trial changes are rolled back, and WallWidth
                            // gets the sum reached so far, which is 0 if the failure came before
                            // the comparison.
                            if (trans != null)
                            {
                                trans.RollBack();
                            }
                        }
                        finally
                        {
                            if (trans != null)
                            {
                                trans.Dispose();
                            }
                        }

                        doorInfo.WallWidth = unionWidth;
                        trans1.Start();
                    }
                    else
                    {
                        doorInfo.WallWidth = (wall as Wall).Width;
                    }

                    // Values from an earlier stored record replace the material, the threshold,
                    // moisture, glazing, closer, seal and anti-panic flags, and the note; the fire
                    // rating and EIWS stay as computed in this run.
                    if (OldData)
                    {
                        doorInfo.Material = info.Material;
                        if (info.Ognestoykost > 0) doorInfo.Opisanie += "противопожарный, " + info.EIWS;
                        doorInfo.SPorogom = info.SPorogom;
                        doorInfo.Vlagostoykost = info.Vlagostoykost;
                        doorInfo.Osteklennost = info.Osteklennost;
                        doorInfo.Dovodchik = info.Dovodchik;
                        doorInfo.UplotneniyaVPritvorah = info.UplotneniyaVPritvorah;
                        doorInfo.Antipanika = info.Antipanika;
                        doorInfo.Primechanie = info.Primechanie;
                    }

                    // The description is rebuilt from scratch: leaf count, hand, exterior or
                    // interior, material, fire rating, each flag that is set and, last, the note.
                    doorInfo.Opisanie = "Дверной блок ";
                    if (doorInfo.Polotna == 1) doorInfo.Opisanie += "однопольный, ";
                    if (doorInfo.Polotna == 2) doorInfo.Opisanie += "двупольный, ";
                    if (doorInfo.Polotna == 3) doorInfo.Opisanie += "полуторный, ";
                    if (doorInfo.LeftRight == 1) doorInfo.Opisanie += "левый, ";
                    if (doorInfo.LeftRight == 2) doorInfo.Opisanie += "правый, ";
                    if (doorInfo.OutInner == 1) doorInfo.Opisanie += "наружный, ";
                    if (doorInfo.OutInner == 2) doorInfo.Opisanie += "внутренний, ";
                    if (doorInfo.Material != null) doorInfo.Opisanie += doorInfo.Material + ", ";
                    if (doorInfo.Ognestoykost > 0)
                        doorInfo.Opisanie += "противопожарный, " + doorInfo.EIWS + ", ";
                    if (doorInfo.SPorogom) doorInfo.Opisanie += "с порогом, ";
                    if (doorInfo.Vlagostoykost) doorInfo.Opisanie += "влагостойкий, ";
                    if (doorInfo.Osteklennost) doorInfo.Opisanie += "остекленный, ";
                    if (doorInfo.Dovodchik) doorInfo.Opisanie += "с доводчиком, ";
                    if (doorInfo.UplotneniyaVPritvorah) doorInfo.Opisanie += "с уплотнением в притворах, ";
                    if (doorInfo.Antipanika) doorInfo.Opisanie += "оборудован системой антипаника";
                    if (doorInfo.Primechanie != null) doorInfo.Opisanie += ", " + doorInfo.Primechanie;
                    // Thresholds are in feet: 250 mm is about 0.820 and 125 mm about 0.410. Above
                    // 250 mm, trims go outside with 3 pieces. From above 125 up to 250 mm, trims
                    // go on both sides plus 3 extension boards. Up to 125 mm, trims go on both
                    // sides only. Doors without a fire rating take the trim and extension names
                    // from the settings.
                    if (doorInfo.Ognestoykost == 0)
                    {
                        if (doorInfo.WallWidth > 200 / 304.8 + 50 / 304.8)
                        {
                            doorInfo.Nalichnik = Zalvovik.Settings.Default.dv_nalichnik;
                            doorInfo.obrabotka_otkosov = "Наличники снаружи, внутри отделка откоса";
                            doorInfo.kol_nalichnikov = 3;
                        }

                        if (doorInfo.WallWidth <= 200 / 304.8 + 50 / 304.8 &
                            doorInfo.WallWidth > 50 / 304.8 + 75 / 304.8)
                        {
                            doorInfo.Nalichnik = Zalvovik.Settings.Default.dv_nalichnik;
                            doorInfo.dobor = Zalvovik.Settings.Default.dv_dobor;
                            doorInfo.obrabotka_otkosov = "Наличники снаружи и внутри, доборы";
                            // The trim count is 5 when the opening height divided by the wall
                            // thickness exceeds 0.5, otherwise 6; a 6.89 ft opening in a 0.66 ft
                            // wall gives about 10.4, so the count is 5.
                            if ((doorInfo.ProemHeight / doorInfo.WallWidth) > 0.5)
                                doorInfo.kol_nalichnikov = 5;
                            else
                                doorInfo.kol_nalichnikov = 6;
                            doorInfo.kol_doborov = 3;
                        }

                        if (doorInfo.WallWidth <= 50 / 304.8 + 75 / 304.8)
                        {
                            doorInfo.Nalichnik = Zalvovik.Settings.Default.dv_nalichnik;
                            doorInfo.obrabotka_otkosov = "Наличники снаружи и внутри";
                            if ((doorInfo.ProemHeight / doorInfo.WallWidth) > 0.5)
                                doorInfo.kol_nalichnikov = 5;
                            else
                                doorInfo.kol_nalichnikov = 6;
                        }
                    }
                    else
                    {
                        // Fire-rated doors follow the same thresholds but record the trims and
                        // extensions as supplied with the door.
                        if (doorInfo.WallWidth > 200 / 304.8 + 50 / 304.8)
                        {
                            doorInfo.Nalichnik = "Наличник в комплекте двери";
                            doorInfo.obrabotka_otkosov = "Наличники снаружи, внутри отделка откоса";
                            doorInfo.kol_nalichnikov = 3;
                        }

                        if (doorInfo.WallWidth <= 200 / 304.8 + 50 / 304.8 &
                            doorInfo.WallWidth > 50 / 304.8 + 75 / 304.8)
                        {
                            doorInfo.Nalichnik = "Наличник в комплекте двери";
                            doorInfo.dobor = "Добор в комплекте двери";
                            doorInfo.obrabotka_otkosov = "Наличники снаружи и внутри, доборы";
                            if ((doorInfo.ProemHeight / doorInfo.WallWidth) > 0.5)
                                doorInfo.kol_nalichnikov = 5;
                            else
                                doorInfo.kol_nalichnikov = 6;
                            doorInfo.kol_doborov = 3;
                        }

                        if (doorInfo.WallWidth <= 50 / 304.8 + 75 / 304.8)
                        {
                            doorInfo.Nalichnik = "Наличник в комплекте двери";
                            doorInfo.obrabotka_otkosov = "Наличники снаружи и внутри";
                            if ((doorInfo.ProemHeight / doorInfo.WallWidth) > 0.5)
                                doorInfo.kol_nalichnikov = 5;
                            else
                                doorInfo.kol_nalichnikov = 6;
                        }
                    }

                    // The mechanism and cylinder come from the settings. Hinges come from the
                    // settings only for doors without a fire rating. The hinge count is 4 for
                    // double or one-and-a-half leaf, 2 for single leaf, and unset when the leaf
                    // count is unknown.
                    doorInfo.mechanism = Zalvovik.Settings.Default.dv_mechanism;
                    doorInfo.cilinder = Zalvovik.Settings.Default.dv_cilinder;
                    if (doorInfo.Ognestoykost > 0) doorInfo.petli = "Петли в комплекте двери";
                    else doorInfo.petli = Zalvovik.Settings.Default.dv_petli;
                    if (doorInfo.Polotna == 2 | doorInfo.Polotna == 3) doorInfo.kol_petel = 4;
                    if (doorInfo.Polotna == 1) doorInfo.kol_petel = 2;

                    // Results go into shared instance parameters, and lengths are passed in
                    // internal feet.
                    doc.GetElement(elem).LookupParameter("Th_Описание двери")
                        .Set(doorInfo.Opisanie);
                    doc.GetElement(elem).LookupParameter("Th_Проблемы анализа дверей")
                        .Set(doorInfo.Problems);
                    doc.GetElement(elem).LookupParameter("Th_EIWS-XX").Set(doorInfo.EIWS);
                    doc.GetElement(elem).LookupParameter("Th_Ширина проема").Set(doorInfo.ProemWidth);
                    doc.GetElement(elem).LookupParameter("Th_Высота проема").Set(doorInfo.ProemHeight);
                    // The area text converts feet to metres and rounds each figure to two
                    // decimals, with the number format of the current culture; 3.2808 by 6.8898 ft
                    // gives 1*2.1=2.1 м² where the decimal separator is a dot.
                    doc.GetElement(elem).LookupParameter("Th_Площадь строительного проема").
                        Set(Math.Round(doorInfo.ProemWidth * 0.3048, 2) + "*" + Math.Round(doorInfo.ProemHeight * 0.3048, 2) + "=" +
                            Math.Round(doorInfo.ProemWidth * 0.3048 * doorInfo.ProemHeight * 0.3048, 2) + " м²");
                    doc.GetElement(elem).LookupParameter("Th_Толщина стены").Set(doorInfo.WallWidth);
                    doc.GetElement(elem).LookupParameter("Th_Количество доборов")
                        .Set(doorInfo.kol_doborov);
                    doc.GetElement(elem).LookupParameter("Th_Количество наличников")
                        .Set(doorInfo.kol_nalichnikov);
                    doc.GetElement(elem).LookupParameter("Th_Тип наличника").Set(doorInfo.Nalichnik);
                    doc.GetElement(elem).LookupParameter("Th_Тип добора").Set(doorInfo.dobor);
                    doc.GetElement(elem).LookupParameter("Th_Отделка дверного откоса")
                        .Set(doorInfo.obrabotka_otkosov);
                    // Lists the handles, cylinder cover, cylinder, mechanism and hinges, and
                    // appends the hinge count only when it is positive.
                    string dop = "Ручка дверная - 2 шт., накладка на цилиндр, " + doorInfo.cilinder + ", " + doorInfo.mechanism + ", " + doorInfo.petli;
                    if (doorInfo.kol_petel > 0) dop = dop + " - " + doorInfo.kol_petel + " шт.";
                    doc.GetElement(elem).LookupParameter("Th_Дополнительные элементы двери").Set(dop);

                    // The record is serialized to XML and stored as the door's entity, replacing
                    // any earlier one; this is the record the next run reads into info.
                    XmlSerializer serializer1 = new XmlSerializer(typeof(DoorInfo));
                    StringWriter writer = new StringWriter();
                    serializer1.Serialize(writer, doorInfo);
                    string valueToSave = writer.ToString();
                    Field fieldToSave = drSchema.GetField("dr_spisok_dannih");
                    Entity entityToSave = new Entity(drSchema);
                    entityToSave.Set(fieldToSave, valueToSave);
                    doc.GetElement(elem).SetEntity(entityToSave);
                    // The counter advances only while it is below Maximum - 1, and each advance is
                    // pushed to the view model.
                    if (progressBar1.Value < progressBar1.Maximum - 1) { progressBar1.Value++; UpdateProgress("Анализ дверей", "Обработано дверей: " + progressBar1.Value); }

                    // Each door's changes are committed in their own transaction within the group.
                    trans1.Commit();
                }

                // The elapsed time is shown before the group is assimilated, so the message
                // appears while the group is still open.
                stopWatch.Stop();
                TaskDialog.Show("Обработка дверей", "Работа скрипта заняла " + Convert.ToString(stopWatch.Elapsed.TotalSeconds) + " секунд");
                transg.Assimilate();
            }

            // Sorting runs after the group is closed, with the prefix from the options; it runs
            // when either sort option is set and receives both flags separately.
            if (checkBox2.Checked | checkBox3.Checked)
            {
                var sortByNumerical = false;
                var sorByAlphabet = false;
                if (checkBox2.Checked)
                {
                    sortByNumerical = true;
                }

                if (checkBox3.Checked)
                {
                    sorByAlphabet = true;
                }

                Sort_Doors.Command.SortDoors(doc, sortByNumerical, sorByAlphabet, textBox1.Text);
            }

            // Schedule creation runs last and uses the command data stored by the constructor.
            if (checkBox1.Checked)
            {
                var createSchedule = new CreateDoorSchedule();
                createSchedule.CreateSchedule(commandData1);
            }
        }

        /// <summary>
        /// Returns the record schema registered under the fixed GUID. On first use it builds that
        /// schema with public read access and one string field, dr_spisok_dannih, which Run reads
        /// and writes.
        /// </summary>
        private static Schema GetOrCreateDoorSchema()
        {
            Schema drSchema = Schema.Lookup(new Guid(dr_schemaGuid));
            if (drSchema != null)
            {
                return drSchema;
            }

            SchemaBuilder widthBuilder = new SchemaBuilder(new Guid(dr_schemaGuid));
            widthBuilder.SetReadAccessLevel(AccessLevel.Public);
            widthBuilder.AddSimpleField("dr_spisok_dannih", typeof(string));

            widthBuilder.SetSchemaName("DoorStorage");
            return widthBuilder.Finish();
        }

        /// <summary>
        /// Copies the counter from progressBar1 into the view model, then invokes an empty delegate
        /// at Render priority on the current dispatcher. This lets pending work at that priority or
        /// higher run, so the display can refresh while Run keeps the thread busy. ProgressMax is
        /// at least 1 and Progress is capped at it, so with 0 doors the text reads 0 / 1.
        /// </summary>
        private void UpdateProgress(string stage, string status)
        {
            if (_progress == null)
            {
                return;
            }

            _progress.IsIndeterminate = false;
            _progress.ProgressMax = Math.Max(progressBar1.Maximum, 1);
            _progress.Progress = Math.Min(progressBar1.Value, _progress.ProgressMax);
            _progress.ProgressText = _progress.Progress + " / " + _progress.ProgressMax;
            _progress.StageText = stage;
            _progress.StatusText = status;
            Dispatcher.CurrentDispatcher.Invoke(
                DispatcherPriority.Render,
                new Action(delegate { }));
        }

        /// <summary>
        /// Small mutable holders for the texts, flags, selection and counters that the constructor,
        /// Preparation and Run share.
        /// </summary>
        private sealed class TextValue
        {
            public string Text { get; set; } = string.Empty;

            public bool Enabled { get; set; } = true;
        }

        private sealed class BoolValue
        {
            public bool Checked { get; set; }
        }

        private sealed class ButtonValue
        {
            public string Text { get; set; } = string.Empty;

            public bool Enabled { get; set; } = true;
        }

        /// <summary>
        /// UpdateProgress reads Maximum and Value; Run sets Visible.
        /// </summary>
        private sealed class ProgressValue
        {
            public int Maximum { get; set; }
            public int Value { get; set; }
            public bool Visible { get; set; }
        }

        /// <summary>
        /// The constructor fills Items once, and SelectedItem may name a parameter that is not in
        /// Items.
        /// </summary>
        private sealed class ComboValue
        {
            public System.Collections.Generic.List<string> Items { get; } = new System.Collections.Generic.List<string>();
            public object SelectedItem { get; set; }
        }
    }
}
