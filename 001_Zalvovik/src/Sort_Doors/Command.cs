/*
 * Gates the door sorting dialog behind Entitl.Command and renumbers doors in the active Revit
 * document. Execute returns Failed as soon as that command does not succeed; otherwise it opens
 * DoorSortWindow modally over the Revit main window with a DoorSortViewModel built from the same
 * command data. SortDoors does the work in one transaction. It collects the doors of the phase
 * named in the settings that are not flagged as excluded. It writes prefix-based type labels in
 * alphabetical order of door description, and writes sequence numbers per level in ascending order
 * of X coordinate. It then reports the elapsed time.
 */
#region Namespaces
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;
using Doors;
#endregion

namespace Sort_Doors
{
    /// <summary>
    /// Manual mode means the command opens its own transactions, as SortDoors does.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;

            Autodesk.Revit.ApplicationServices.Application app = uiApp.Application;
            Document doc = uiDoc.Document;

            Entitl.Command cmd = new Entitl.Command();
            // Any result other than Succeeded from this check ends the command before the window
            // is created.
            if (cmd.Execute(commandData, ref message, elements) != Result.Succeeded)
            {
                return Result.Failed;
            }

            DoorSortViewModel viewModel = new DoorSortViewModel(commandData);
            DoorSortWindow window = new DoorSortWindow(viewModel, Core.RevitWindowHandleHelper.GetMainWindowHandle(uiApp));
            // ShowDialog blocks until the window closes, and only then does Execute return
            // Succeeded.
            window.ShowDialog();

            return Result.Succeeded;
        }

        /// <summary>
        /// Works on every door in the document. prefix is prepended to the type index, and the two
        /// flags switch the type pass and the numbering pass independently.
        /// </summary>
        public static void SortDoors(Document doc, bool sort_numbers, bool sort_types,string prefix)
        {
            System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();

            string transactionName = "Сортировка дверей ";
            using (Transaction t = new Transaction(doc, transactionName))
            {
                t.Start();

                List<string> type_names = new List<string>();
                List<double> numbers_list = new List<double>();
                List<Element> ElList = new List<Element>();

                // Collect distinct type names and X coordinates of doors from the configured phase.
                foreach (Element e in new FilteredElementCollector(doc)
                                         .OfCategory(BuiltInCategory.OST_Doors)
                                         .OfClass(typeof(FamilyInstance)))
                {
                    FamilyInstance inst = e as FamilyInstance;
                    // The phase is compared by its display string against the configured phase
                    // name, so doors created in any other phase are left untouched.
                    if (e.get_Parameter(BuiltInParameter.PHASE_CREATED).AsValueString() != Zalvovik.Settings.Default.phasename)
                    {
                        continue;
                    }

                    if (e.LookupParameter("Th_Не включать в спецификацию дверей").AsInteger() == 1)
                    {
                        continue;
                    }

                    // The list stays distinct. A missing (null) or empty description is added once,
                    // sorts first and is skipped when counting, so the first named description
                    // gets index 1.
                    if (!type_names.Contains(e.LookupParameter("Th_Описание двери").AsString()))
                        type_names.Add(e.LookupParameter("Th_Описание двери").AsString());

                    // numbers_list collects the X value of each door that has a location. Doors
                    // sharing an X value add it once for each door, and the numbering pass relies
                    // on that.
                    if (inst.Location != null)
                    {
                        numbers_list.Add((inst.Location as LocationPoint).Point.X);
                    }

                    // Collect list only for sorted doors.
                    ElList.Add(e);
                }

                // Sort the collected values.
                type_names.Sort();
                numbers_list.Sort();

                int count;

                // Example with prefix "Д-" and descriptions {null, "B", "A"}: after sorting, null
                // comes first and is skipped, "A" gets count 1 and "B" gets count 2. Doors
                // described "A" therefore get the type "Д-1" and doors described "B" get "Д-2".
                if (sort_types)
                {
                    // Assign type indexes.
                    count = 0;
                    foreach (string type_name in type_names)
                    {
                        if (string.IsNullOrEmpty(type_name))
                        {
                            continue;
                        }
                        count++;
                        foreach (FamilyInstance door in ElList)
                        {
                            // Doors of the current type.
                            if (door.LookupParameter("Th_Описание двери").AsString() == type_name)
                            {
                                string username = prefix+count.ToString();
                                // Skip doors without a description.
                                if (door.LookupParameter("Th_Описание двери").AsString() != null)
                                {
                                    door.LookupParameter("Th_Тип двери").Set(username);
                                }
                            }
                        }
                    }
                }

                // The X list is global, but numbering restarts at zero on each level. For each
                // sorted X, the first remaining door on the level with exactly that X gets the
                // next number and is removed, so duplicate X values number several doors. Example:
                // X list [1.0, 2.5, 2.5, 4.0] and a level with doors at 2.5, 2.5 and 4.0 gives
                // those doors 1, 2 and 3.
                if (sort_numbers)
                {
                    // Assign door numbers level by level in order of sorted X coordinates.
                    foreach (Level level in new FilteredElementCollector(doc)
                                     .OfClass(typeof(Level)))
                    {
                        int number = 0;
                        // Nested doors (those with a SuperComponent) are left out, so only
                        // top-level door instances on the level are numbered.
                        List<FamilyInstance> doorsToSort = new FilteredElementCollector(doc)
                                                             .OfCategory(BuiltInCategory.OST_Doors)
                                                             .WhereElementIsNotElementType()
                                                             .WherePasses(new ElementLevelFilter(level.Id))
                                                             .Cast<FamilyInstance>()
                                                             .Where(f => f.SuperComponent == null)
                                                             .ToList();
                        // Ось X
                        foreach (double X_data in numbers_list)
                        {
                            foreach (FamilyInstance door in doorsToSort)
                            {
                                if (door.get_Parameter(BuiltInParameter.PHASE_CREATED).AsValueString() != Zalvovik.Settings.Default.phasename)
                                {
                                    continue;
                                }

                                if (door.Host == null)
                                {
                                    continue;
                                }
                                // Only doors hosted in basic walls are numbered; doors in curtain
                                // or stacked walls are skipped.
                                if ((door.Host as Wall).WallType.Kind != WallKind.Basic)
                                {
                                    continue;
                                }

                                // Exact double equality matches because numbers_list holds the
                                // very values read from these same door locations. The break right
                                // after Remove ends the loop over doorsToSort before it is
                                // enumerated again.
                                if (X_data == (door.Location as LocationPoint).Point.X)
                                {
                                    doorsToSort.Remove(door);
                                    number++;
                                    door.LookupParameter("Th_Порядковый номер двери").Set(number);
                                    break;
                                }
                            }
                        }
                    }
                }

                // The stopwatch stops before the commit, so the reported time leaves out the
                // commit itself.
                stopwatch.Stop();


                t.Commit();
            }




            TaskDialog.Show("Обработка дверей", "Работа скрипта заняла " + Convert.ToString(stopwatch.Elapsed.TotalSeconds) + " секунд");
        }

        /// <summary>
        /// Kept for callers that use the lowercase name; it passes all arguments straight to
        /// SortDoors.
        /// </summary>
        [Obsolete("Используйте SortDoors. Метод оставлен для совместимости с уже существующим кодом.")]
        public static void sortdoors(Document doc, bool sort_numbers, bool sort_types, string prefix)
        {
            SortDoors(doc, sort_numbers, sort_types, prefix);
        }
    }
}
