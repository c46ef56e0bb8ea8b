/*
 * Measures door or window openings in a Revit model, writes their sill and head levels, width and
 * height into named parameters, and numbers identical openings as types for a schedule. MainAction
 * runs ProcessElement on each id inside one transaction. ProcessElement reads the host-wall edges
 * near the opening first and falls back to the instance bounding box, then records a numeric
 * classifier in the shared complex list and the dictOfElements map. Only after every element is
 * measured does ApplyTypeAssignments sort the classifiers and give each a sequential mark; the
 * schedule is created after the commit. MainActionOld reaches the same outputs by temporarily
 * deleting each opening and comparing the host's edges.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;

namespace Proem;

public class Proem_MainActions
{
    /// <summary>
    /// Обработка одного проема: вычисление геометрии, запись параметров и классификация для ведомости.
    /// </summary>
    public void ProcessElement(Document doc, ElementId drid, string variant, List<double> complex, Dictionary<ElementId, double> dictOfElements)
    {
        Element el = doc.GetElement(drid);
        // Ids that do not resolve to a FamilyInstance return here with nothing written and no
        // entry in dictOfElements, so they later get no type mark either.
        if (el is not FamilyInstance instance)
            return;

        // Основной путь: читаем габариты проема по ребрам хоста рядом с проемом.
        if (!TryGetOpeningDataFromHostEdges(el, instance, out var openingData) &&
            !TryGetOpeningDataFromBoundingBox(el, instance, out openingData))
        {
            // Both readers failed, so only the two level marks get failure text. Width, height and
            // type keep whatever they held, and the element never enters dictOfElements.
            SetMarksAsUnknown(doc, drid, variant);
            return;
        }

        // Классификатор используется лишь как ключ группировки для ведомости.
        double marksMin = Math.Round(openingData.MinZ * 304.8, 0);
        // Multiplying by 304.8 converts Revit's internal feet to millimetres, rounded to whole mm;
        // for example, a head at 6.889764 ft gives 2100. WriteOpeningParameters repeats the same
        // rounding, so the classifier and the written marks agree.
        double marksMax = Math.Round(openingData.MaxZ * 304.8, 0);

        // Parameters are written before the classifier is stored. An exception here leaves complex
        // and dictOfElements untouched for this element, for instance when LookupParameter returns
        // null for a missing parameter and Set then throws.
        WriteOpeningParameters(doc, drid, variant, openingData);

        // Классификатор группы объединяет одинаковые комбинации H1—H2—W в ведомости.
        double opening = marksMin * 10000000000 + marksMax * 100000 + Math.Round(openingData.Width * 304.8, 0);
        // Example: sill 0, head 2100 and width 900 give 0 + 210,000,000 + 900 = 210,000,900. The
        // Contains check keeps complex free of duplicates, so each classifier later gets exactly
        // one type number.
        if (!complex.Contains(opening))
            complex.Add(opening);

        try
        {
            // Add throws when elementList repeats an id. The catch only reports the id, and the
            // first classifier stored for it stays.
            dictOfElements.Add(drid, opening);
        }
        catch
        {
            _ = TaskDialog.Show("Id", "Возникла проблема с обработкой объекта с Id " + drid);
        }
    }

    /// <summary>
    /// Derives sill, head and width from the host's own edges around the opening. It keeps the
    /// edges lying inside a sphere around the instance box centre, takes the lowest and highest
    /// endpoint Z as the levels, and takes the longest horizontal straight edge as the width. It
    /// returns false when there is no box, no host, no nearby edge or no horizontal line.
    /// </summary>
    private static bool TryGetOpeningDataFromHostEdges(Element el, FamilyInstance instance, out OpeningData openingData)
    {
        openingData = null;

        // A null view asks for the model bounding box rather than a view-specific one.
        BoundingBoxXYZ boundingBox = el.get_BoundingBox(null);
        if (boundingBox == null || instance.Host == null)
            return false;

        // The box is turned into a solid so that its centroid and edge endpoints can be read.
        Solid solidFamInst = Core.Utils.CreateSolidFromBoundingBox(boundingBox);
        XYZ famInstCenter = solidFamInst.ComputeCentroid();

        // Берем ребра габаритного объема проема и ограничиваем поиск геометрией только в зоне рядом с ним.
        double maxDist = 0;
        // maxDist becomes the distance from the centroid to the farthest edge endpoint, which for
        // a box-shaped solid is a corner, i.e. half the diagonal. Example: a 0.9 × 0.2 × 2.1 ft
        // box gives √(0.45² + 0.1² + 1.05²) ≈ 1.147 ft.
        foreach (Edge edge in solidFamInst.Edges)
        {
            Curve curveFam = edge.AsCurve();

            if (famInstCenter.DistanceTo(curveFam.GetEndPoint(0)) > maxDist)
                maxDist = famInstCenter.DistanceTo(curveFam.GetEndPoint(0));
            if (famInstCenter.DistanceTo(curveFam.GetEndPoint(1)) > maxDist)
                maxDist = famInstCenter.DistanceTo(curveFam.GetEndPoint(1));
        }

        // The 1% margin keeps host edges that end exactly at a corner from being lost to rounding;
        // the example radius grows to about 1.158 ft.
        maxDist *= 1.01;

        // Hidden geometry is included, so edges of invisible host solids also take part in the
        // search.
        Options optionsWall = new()
        {
            IncludeNonVisibleObjects = true
        };

        List<Solid> hostSolids = new();
        // The host's geometry is flattened into a list of solids, including solids nested inside
        // geometry instances.
        CollectSolids(instance.Host.get_Geometry(optionsWall), hostSolids);

        List<Curve> closeCurves = new();
        foreach (Solid hostSolid in hostSolids)
        {
            foreach (Edge hostEdge in hostSolid.Edges)
            {
                Curve hostCurve = hostEdge.AsCurve();

                // Both endpoints must fall within the radius. Long wall edges that merely pass by
                // the opening are dropped, while the short edges cut around it are kept.
                if (famInstCenter.DistanceTo(hostCurve.GetEndPoint(0)) <= maxDist &&
                    famInstCenter.DistanceTo(hostCurve.GetEndPoint(1)) <= maxDist)
                {
                    closeCurves.Add(hostCurve);
                }
            }
        }

        // No host edge lies near the opening, so the caller moves on to the bounding-box reader.
        if (closeCurves.Count == 0)
            return false;

        // The sentinels are replaced by the first endpoint read.
        double minZ = double.MaxValue;
        double maxZ = double.MinValue;
        double maxLength = 0;

        foreach (Curve closeCurve in closeCurves)
        {
            XYZ midPoint = closeCurve.Evaluate(0.5, true);
            XYZ start = closeCurve.GetEndPoint(0);
            XYZ end = closeCurve.GetEndPoint(1);

            minZ = Math.Min(minZ, Math.Min(start.Z, end.Z));
            maxZ = Math.Max(maxZ, Math.Max(start.Z, end.Z));

            // Only straight lines whose direction has almost no Z part (|Z| < 1e-6) count toward
            // the width, so jambs and sloped edges are skipped.
            if (closeCurve is Line line &&
                Math.Abs(line.Direction.Z) < 0.000001 &&
                line.Length > maxLength)
            {
                maxLength = line.Length;
            }
        }

        // maxLength <= 0 means none of the nearby edges was horizontal, which sends the caller to
        // the bounding-box fallback.
        if (minZ == double.MaxValue || maxZ == double.MinValue || maxLength <= 0)
            return false;

        // Coordinates stay in internal feet here; conversion to millimetres happens only when the
        // marks and the classifier are built.
        openingData = new OpeningData(minZ, maxZ, maxLength);
        return true;
    }

    /// <summary>
    /// Fallback that takes the levels straight from the instance bounding box and measures the
    /// width along the host wall. It fails only on a missing box or a non-positive width or height.
    /// </summary>
    private static bool TryGetOpeningDataFromBoundingBox(Element el, FamilyInstance instance, out OpeningData openingData)
    {
        openingData = null;

        BoundingBoxXYZ boundingBox = el.get_BoundingBox(null);
        if (boundingBox == null)
            return false;

        double width = GetOpeningWidthFromBoundingBox(boundingBox, instance);
        double height = boundingBox.Max.Z - boundingBox.Min.Z;

        if (width <= 0 || height <= 0)
            return false;

        openingData = new OpeningData(boundingBox.Min.Z, boundingBox.Max.Z, width);
        return true;
    }

    /// <summary>
    /// Recursively gathers solids that have at least one edge and skips empty ones. Nested geometry
    /// instances are entered through GetInstanceGeometry, which returns their geometry placed in
    /// the model; a null element adds nothing.
    /// </summary>
    private static void CollectSolids(GeometryElement geometryElement, List<Solid> solids)
    {
        if (geometryElement == null)
            return;

        foreach (GeometryObject geometryObject in geometryElement)
        {
            if (geometryObject is Solid solid && solid.Edges.Size > 0)
            {
                solids.Add(solid);
                continue;
            }

            if (geometryObject is GeometryInstance geometryInstance)
            {
                CollectSolids(geometryInstance.GetInstanceGeometry(), solids);
            }
        }
    }

    /// <summary>
    /// For a host Wall whose location is a straight line, the width is the span of the eight box
    /// corners projected onto the wall direction. Example: a box 1 ft by 1 ft in plan, in a wall at
    /// 45°, projects onto (0.707, 0.707, 0) over about 1.414 ft. Any other host uses the larger of
    /// the X and Y extents.
    /// </summary>
    private static double GetOpeningWidthFromBoundingBox(BoundingBoxXYZ boundingBox, FamilyInstance instance)
    {
        if (instance.Host is Wall wall &&
            wall.Location is LocationCurve locationCurve &&
            locationCurve.Curve is Line line)
        {
            var direction = line.Direction.Normalize();
            var projections = GetBoundingBoxCorners(boundingBox);
            double projectionMin = projections.Min(point => point.DotProduct(direction));
            double projectionMax = projections.Max(point => point.DotProduct(direction));

            return projectionMax - projectionMin;
        }

        return Math.Max(
            boundingBox.Max.X - boundingBox.Min.X,
            boundingBox.Max.Y - boundingBox.Min.Y);
    }

    /// <summary>
    /// Builds every combination of Min and Max per axis, taken from the box as stored.
    /// </summary>
    private static List<XYZ> GetBoundingBoxCorners(BoundingBoxXYZ boundingBox)
    {
        return new List<XYZ>
        {
            new(boundingBox.Min.X, boundingBox.Min.Y, boundingBox.Min.Z),
            new(boundingBox.Min.X, boundingBox.Min.Y, boundingBox.Max.Z),
            new(boundingBox.Min.X, boundingBox.Max.Y, boundingBox.Min.Z),
            new(boundingBox.Min.X, boundingBox.Max.Y, boundingBox.Max.Z),
            new(boundingBox.Max.X, boundingBox.Min.Y, boundingBox.Min.Z),
            new(boundingBox.Max.X, boundingBox.Min.Y, boundingBox.Max.Z),
            new(boundingBox.Max.X, boundingBox.Max.Y, boundingBox.Min.Z),
            new(boundingBox.Max.X, boundingBox.Max.Y, boundingBox.Max.Z)
        };
    }

    /// <summary>
    /// Computes the millimetre marks the same way ProcessElement does and writes them as text.
    /// Width and height go in unconverted, in the units of the geometry. A variant other than
    /// "doors" or "windows" writes nothing.
    /// </summary>
    private static void WriteOpeningParameters(Document doc, ElementId elementId, string variant, OpeningData openingData)
    {
        double markMin = Math.Round(openingData.MinZ * 304.8, 0);
        double markMax = Math.Round(openingData.MaxZ * 304.8, 0);
        string formattedMarkMin = FormatMark(markMin);
        string formattedMarkMax = FormatMark(markMax);

        Element element = doc.GetElement(elementId);
        if (variant == "doors")
        {
            element.LookupParameter("Th_Отметка низа проема").Set(formattedMarkMin);
            element.LookupParameter("Th_Отметка верха проема").Set(formattedMarkMax);
            element.LookupParameter("Th_Ширина проема").Set(openingData.Width);
            element.LookupParameter("Th_Высота проема").Set(openingData.Height);
        }

        if (variant == "windows")
        {
            element.LookupParameter("Th_Отметка низа проема окна").Set(formattedMarkMin);
            element.LookupParameter("Th_Отметка верха проема окна").Set(formattedMarkMax);
            element.LookupParameter("Th_Ширина проема окна").Set(openingData.Width);
            element.LookupParameter("Th_Высота проема окна").Set(openingData.Height);
        }
    }

    /// <summary>
    /// Записывает маркер неуспеха в отметки низа и верха проема.
    /// </summary>
    private static void SetMarksAsUnknown(Document doc, ElementId elementId, string variant)
    {
        Element element = doc.GetElement(elementId);
        // Width, height and type parameters are not touched here.
        if (variant == "doors")
        {
            element.LookupParameter("Th_Отметка низа проема").Set("Не получилось определить");
            element.LookupParameter("Th_Отметка верха проема").Set("Не получилось определить");
        }

        if (variant == "windows")
        {
            element.LookupParameter("Th_Отметка низа проема окна").Set("Не получилось определить");
            element.LookupParameter("Th_Отметка верха проема окна").Set("Не получилось определить");
        }
    }

    /// <summary>
    /// Converts a millimetre mark to metres with three decimals. Invariant culture makes the
    /// separator a dot, and zero gets a ± sign. Examples: 2100 → "+2.100", -150 → "-0.150", 0 →
    /// "±0.000".
    /// </summary>
    private static string FormatMark(double markMm)
    {
        if (markMm > 0)
            return "+" + (markMm / 1000).ToString("F3", CultureInfo.InvariantCulture);
        if (markMm < 0)
            return (markMm / 1000).ToString("F3", CultureInfo.InvariantCulture);

        return "±" + (markMm / 1000).ToString("F3", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Immutable measurement in internal units. Height is derived from MinZ and MaxZ and is never
    /// stored on its own.
    /// </summary>
    private class OpeningData
    {
        public OpeningData(double minZ, double maxZ, double width)
        {
            MinZ = minZ;
            MaxZ = maxZ;
            Width = width;
        }

        public double MinZ { get; }

        public double MaxZ { get; }

        public double Width { get; }

        public double Height => MaxZ - MinZ;
    }

    /// <summary>
    /// Присваивает расчетные типы после завершения расчета всех проемов.
    /// Типы зависят от набора уникальных классификаторов, поэтому не могут быть определены по одному элементу.
    /// </summary>
    public void ApplyTypeAssignments(Document doc, Dictionary<ElementId, double> dictOfElements, List<double> complex, Proem_MainClasses.ProemUI uiSettings, string variant)
    {
        // Sorting makes the numbering follow the classifier's digit layout: sill first, then head,
        // then width, as long as head and width stay below 100,000 mm. Example: 210,000,900 and
        // 210,001,200 (same sill and head, widths 900 and 1200) get numbers 1 and 2.
        complex.Sort();
        int i2 = 0;
        foreach (double p in complex)
        {
            i2++;
            // Each classifier scans the whole map, so the cost is types × elements. Exact double
            // equality works because the map holds the very values that were added to complex.
            foreach (KeyValuePair<ElementId, double> pair in dictOfElements)
            {
                if (pair.Value != p)
                    continue;

                // The mark is the settings prefix with the 1-based index appended, e.g. prefix "D"
                // and i2 = 2 give "D2". The caller must have a transaction open.
                if (variant == "doors")
                    doc.GetElement(pair.Key).LookupParameter("Th_Тип проема").Set(uiSettings.prefixDoors + i2);

                if (variant == "windows")
                    doc.GetElement(pair.Key).LookupParameter("Th_Тип проема окна").Set(uiSettings.prefixWindows + i2);
            }
        }
    }

    /// <summary>
    /// Opens no transaction of its own. Whether a schedule is built depends only on the variant and
    /// the matching settings flag.
    /// </summary>
    public void CreateSchedule(ExternalCommandData commandData, Proem_MainClasses.ProemUI uiSettings, string variant)
    {
        if (variant == "doors" && uiSettings.createScheduleDoor)
            new Proem_CreateSchedule().CreateScheduleProemDoor(commandData, uiSettings);

        if (variant == "windows" && uiSettings.createScheduleWindows)
            new Proem_CreateSchedule().CreateScheduleProemWindows(commandData, uiSettings);
    }

    /// <summary>
    /// Основной проход: расчет геометрии и присвоение параметров всем проемам.
    /// </summary>
    public void MainAction(Document doc, List<ElementId> elementList, ExternalCommandData commandData1, Proem_MainClasses.ProemUI ui_Settings, string variant, System.Action? stepProgress = null)
    {
        // Any variant other than "doors" or "windows" gets an empty transaction name.
        string transactionName = variant == "doors"
            ? "Создание ведомости дверных проемов"
            : variant == "windows"
                ? "Создание ведомости оконных проемов"
                : "";

        // One transaction covers measuring, parameter writes and type assignment, so the whole run
        // is a single undo step. If an exception escapes, the using block disposes the transaction
        // without Commit and Revit rolls every change back.
        using (Transaction t = new Transaction(doc, transactionName))
        {
            t.Start();

            List<double> complex = new List<double>();
            Dictionary<ElementId, double> dictOfElements = new Dictionary<ElementId, double>();
            foreach (ElementId drid in elementList)
            {
                try
                {
                    ProcessElement(doc, drid, variant, complex, dictOfElements);
                }
                finally
                {
                    // finally advances progress even when ProcessElement throws, so each visited
                    // id ticks exactly once.
                    stepProgress?.Invoke();
                }
            }

            // Type numbers depend on the full set of classifiers, so assignment waits until every
            // element has been processed.
            ApplyTypeAssignments(doc, dictOfElements, complex, ui_Settings, variant);
            t.Commit();
        }

        // The schedule is built after Commit and sees the committed parameter values.
        CreateSchedule(commandData1, ui_Settings, variant);
    }

    /// <summary>
    /// Measures each opening by difference. A throwaway transaction adjusts the host wall, records
    /// the host's solid edges, deletes the opening, regenerates and records the edges again; edges
    /// present only before deletion are the ones the opening cut. That transaction is rolled back,
    /// and values are then written per element in short transactions inside a group.
    /// </summary>
    public void MainActionOld(Document doc, List<ElementId> doorList, ExternalCommandData commandData1, Proem_MainClasses.ProemUI ui_Settings, string variant, System.Action? stepProgress = null)
    {
        string transaction_Name = "";
        if (variant == "doors") transaction_Name = "Создание ведомости дверных проемов";
        if (variant == "windows") transaction_Name = "Создание ведомости оконных проемов";
        using (TransactionGroup transaction_Group_Proem = new TransactionGroup(doc, transaction_Name))
        {
            transaction_Group_Proem.Start();
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Start();
            // Level names are used below to test whether a wall's base constraint text names a
            // level.
            List<string> list_of_Level_Name = new List<string>();
            foreach (Level item in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Levels).OfClass(typeof(Level)))
            {
                list_of_Level_Name.Add(item.Name);
            }

            List<double> complex = new List<double>();
            Dictionary<ElementId, double> dictOfElements = new Dictionary<ElementId, double>();

            foreach (ElementId drid in doorList)
            {
                _ = (doc.GetElement(drid) as FamilyInstance);
                IList<Curve> listOfWall = new List<Curve>();
                IList<Curve> listOfWall2 = new List<Curve>();
                IList<Curve> listOfWall3 = new List<Curve>();
                // Every change made under this transaction, including ungrouping, wall edits and
                // deletion, is undone by RollBack. Only the collected curves are used afterwards.
                Transaction transaction = new Transaction(doc, "Сдвинули вниз");
                try
                {
                    _ = transaction.Start();

                    // Every group of every group type in the document is ungrouped, not only a
                    // group holding this element.
                    foreach (Element item in new FilteredElementCollector(doc).OfClass(typeof(GroupType)))
                    {
                        if (((GroupType)item).Groups.Size > 0)
                        {
                            foreach (Group item_g in ((GroupType)item).Groups)
                            {
                                _ = item_g.UngroupMembers();
                            }
                        }
                    }

                    doc.Regenerate();
                    Element familyInstance = (doc.GetElement(drid) as FamilyInstance).Host;
                    // Any failure in these wall edits is swallowed, and measuring continues with
                    // the wall as it stands.
                    try
                    {
                        if (familyInstance.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).GetAssociatedGlobalParameter() != null)
                        {
                            familyInstance.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).DissociateFromGlobalParameter();
                        }

                        bool isBaseInList = false;
                        foreach (string item in list_of_Level_Name)
                        {
                            // The base constraint's display text is matched by substring against
                            // every level name. Any match leaves the base offset unchanged.
                            if (familyInstance.get_Parameter(BuiltInParameter.WALL_BASE_CONSTRAINT).AsValueString().Contains(item)) isBaseInList = true;
                        }

                        if (!isBaseInList)
                        {
                            double baseOffsetValue = familyInstance.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).AsDouble() + 4;
                            _ = familyInstance.get_Parameter(BuiltInParameter.WALL_BASE_OFFSET).Set(baseOffsetValue);
                        }

                        _ = familyInstance.get_Parameter(BuiltInParameter.WALL_HEIGHT_TYPE).Set(-4);
                        // If the host was created in an earlier phase (lower sequence number) than
                        // the opening, it takes the opening's created phase.
                        if (((Element)(doc.GetElement(familyInstance.CreatedPhaseId) as Phase)).get_Parameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER).AsInteger() < ((Element)(doc.GetElement(doc.GetElement(drid).CreatedPhaseId) as Phase)).get_Parameter(BuiltInParameter.PHASE_SEQUENCE_NUMBER).AsInteger())
                        {
                            familyInstance.CreatedPhaseId = doc.GetElement(drid).CreatedPhaseId;
                        }
                    }
                    catch
                    {

                    }

                    // Regenerating makes the geometry read next reflect the wall edits.
                    doc.Regenerate();
                    familyInstance = (doc.GetElement(drid) as FamilyInstance).Host;
                    GeometryElement geomElem = familyInstance.get_Geometry(new Options());


                    foreach (GeometryObject geomObj in geomElem)
                    {
                        if (null == (geomObj as Solid)) { }
                        else
                        {
                            foreach (Edge edge in (geomObj as Solid).Edges)
                            {
                                listOfWall.Add(edge.AsCurve());
                            }
                        }
                    }
                    // Deleting the opening and regenerating removes its cut from the host, which
                    // the edge comparison below depends on.
                    _ = doc.Delete(drid);
                    doc.Regenerate();
                    GeometryElement geomElem2 = familyInstance.get_Geometry(new Options());
                    foreach (GeometryObject geomObj in geomElem2)
                    {
                        if (null == (geomObj as Solid)) continue;
                        foreach (Edge edge in (geomObj as Solid).Edges)
                        {
                            listOfWall2.Add(edge.AsCurve());
                        }
                    }

                    // An edge from before deletion counts as cut by the opening when no edge after
                    // deletion has a midpoint IsAlmostEqualTo its own; such edges go to
                    // listOfWall3.
                    foreach (Curve c1 in listOfWall)
                    {
                        bool fff = false;
                        foreach (Curve c2 in listOfWall2)
                        {
                            if (c1.Evaluate(0.5, true).IsAlmostEqualTo(c2.Evaluate(0.5, true))) fff = true;
                        }
                        if (!fff)
                        {
                            listOfWall3.Add(c1);
                        }
                    }

                    // Rolling back restores the opening, the groups and the wall, so the element's
                    // Location can still be read below.
                    transaction.RollBack();
                }
                catch
                {
                    // As in ProcessElement, an element that could not be measured gets failure
                    // text for its levels and no type mark.
                    transaction?.RollBack();
                    // Failure text needs its own transaction because the measuring one has just
                    // been rolled back. Progress is advanced before the element is skipped.
                    using (Transaction t = new Transaction(doc, "Ведомость проемов"))
                    {
                        _ = t.Start();
                        SetMarksAsUnknown(doc, drid, variant);
                        _ = t.Commit();
                    }
                    stepProgress?.Invoke();
                    continue;
                }
                finally
                {
                    transaction?.Dispose();
                }

                XYZ pointFamily = (doc.GetElement(drid).Location as LocationPoint).Point;
                double minZ = 0;
                double maxZ = 0;
                // The first edge always beats seeds of 1000 and -100. If listOfWall3 is empty,
                // minZ, maxZ and width stay 0, and both marks format as ±0.000.
                double minDistance = 1000;
                double maxDistance = -100;
                double oriW = 0;
                double oriHeight;

                // minZ and width come from the cut edge whose midpoint is nearest the insertion
                // point, and maxZ from the farthest endpoint. Example: for point (0,0,0) and
                // bottom edge (-0.45,0,0)–(0.45,0,0), the bottom edge wins at distance 0, giving
                // width 0.9 and minZ 0. A top corner at Z 2.1, about 2.148 ft away, gives maxZ
                // 2.1.
                foreach (Curve curveItem in listOfWall3)
                {
                    if (pointFamily.DistanceTo(curveItem.Evaluate(0.5, true)) < minDistance)
                    {
                        minDistance = pointFamily.DistanceTo(curveItem.Evaluate(0.5, true));
                        oriW = curveItem.Length;
                        minZ = curveItem.Evaluate(0.5, true).Z;
                    }
                }

                foreach (Curve c in listOfWall3)
                {
                    if (pointFamily.DistanceTo(c.GetEndPoint(1)) > maxDistance)
                    {
                        maxDistance = pointFamily.DistanceTo(c.GetEndPoint(1));
                        maxZ = c.GetEndPoint(1).Z;
                    }
                    if (pointFamily.DistanceTo(c.GetEndPoint(0)) > maxDistance)
                    {
                        maxDistance = pointFamily.DistanceTo(c.GetEndPoint(0));
                        maxZ = c.GetEndPoint(0).Z;
                    }
                }

                // Height is taken in feet before minZ and maxZ are overwritten with rounded
                // millimetres.
                oriHeight = maxZ - minZ;

                minZ = Math.Round(minZ * 304.8, 0);
                maxZ = Math.Round(maxZ * 304.8, 0);
                string formattedMinZ = "";
                string formattedMaxZ = "";
                // Same sign and format rule as FormatMark.
                if (minZ > 0) formattedMinZ = "+" + (minZ / 1000).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                if (minZ < 0) formattedMinZ = (minZ / 1000).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                if (minZ == 0) formattedMinZ = "±" + (minZ / 1000).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

                if (maxZ > 0) formattedMaxZ = "+" + (maxZ / 1000).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                if (maxZ < 0) formattedMaxZ = (maxZ / 1000).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
                if (maxZ == 0) formattedMaxZ = "±" + (maxZ / 1000).ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

                // Each element is written in its own transaction inside the group.
                using (Transaction t = new Transaction(doc, "Ведомость проемов"))
                {
                    _ = t.Start();
                    if (variant == "doors")
                    {
                        doc.GetElement(drid).LookupParameter("Th_Отметка низа проема").Set(formattedMinZ);
                        doc.GetElement(drid).LookupParameter("Th_Отметка верха проема").Set(formattedMaxZ);
                        doc.GetElement(drid).LookupParameter("Th_Ширина проема").Set(oriW);
                        doc.GetElement(drid).LookupParameter("Th_Высота проема").Set(oriHeight);
                    }
                    if (variant == "windows")
                    {
                        doc.GetElement(drid).LookupParameter("Th_Отметка низа проема окна").Set(formattedMinZ);
                        doc.GetElement(drid).LookupParameter("Th_Отметка верха проема окна").Set(formattedMaxZ);
                        doc.GetElement(drid).LookupParameter("Th_Ширина проема окна").Set(oriW);
                        doc.GetElement(drid).LookupParameter("Th_Высота проема окна").Set(oriHeight);
                    }
                    // Same classifier formula as ProcessElement. Example: 0, 2100, 900 gives
                    // 210,000,900.
                    double complex1 = minZ * 10000000000 + maxZ * 100000 + Math.Round(oriW * 304.8, 0);
                    if (!complex.Contains(complex1))
                        complex.Add(complex1);
                    try
                    {
                        dictOfElements.Add(drid, complex1);
                    }
                    catch
                    {
                        _ = TaskDialog.Show("Id", "Возникла проблема с обработкой объекта с Id " + drid);
                    }
                    _ = t.Commit();
                }

                stepProgress?.Invoke();
            }

            // Sorting and numbering repeat the logic of ApplyTypeAssignments.
            complex.Sort();

            int i2 = 0;
            using var setTypeTx = new Transaction(doc, "Set up");
            setTypeTx.Start();
            string type_Mark = "";
            foreach (double p in complex)
            {
                i2 += 1;
                foreach (KeyValuePair<ElementId, double> pair in dictOfElements)
                {
                    if (pair.Value == p)
                    {
                        if (variant == "doors")
                        {
                            type_Mark = ui_Settings.prefixDoors + Convert.ToString(i2);
                            doc.GetElement(pair.Key).LookupParameter("Th_Тип проема").Set(type_Mark);
                        }
                        if (variant == "windows")
                        {
                            type_Mark = ui_Settings.prefixWindows + Convert.ToString(i2);
                            doc.GetElement(pair.Key).LookupParameter("Th_Тип проема окна").Set(type_Mark);
                        }
                    }
                }
            }
            setTypeTx.Commit();

            if (variant == "doors" & ui_Settings.createScheduleDoor) new Proem_CreateSchedule().CreateScheduleProemDoor(commandData1, ui_Settings);
            if (variant == "windows" & ui_Settings.createScheduleWindows) new Proem_CreateSchedule().CreateScheduleProemWindows(commandData1, ui_Settings);
            // Assimilate merges every transaction of the group, schedule creation included, into
            // one undo entry.
            transaction_Group_Proem.Assimilate();
        }
    }
}
