/*
 * Checks the run can go ahead, then prepares and opens the roof drafting window. Execute first
 * runs Entitl.Command with the same arguments and stops unless it succeeds, then refuses a
 * drafting view or a project with no placed roofs. It collects the roof types to process into
 * RoofMainClasses. In tnMode these are only types with a compound layer whose material passes
 * HasTnSchema; otherwise every type with a compound structure is taken. It then fills the same
 * object with writable text and image type-parameter names, line styles and linear dimension
 * types, and hands it to RoofsViewModel and the modal RoofsWindow.
 */
using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.ApplicationServices;
using System;
using Core;
using Zalvovik;
using Settings = Zalvovik.Settings;

namespace roofs_drafting
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class Command : IExternalCommand
    {
        /// <summary>
        /// Reads a string field from the material's extensible-storage entity under a fixed schema
        /// GUID and returns true only when the value starts with TN_. A missing schema or material,
        /// or an entity that cannot be read, throws, and the empty catch turns that into false.
        /// </summary>
        public bool HasTnSchema(Material material)
        {
            bool flag = false;
            string guid = "796f2a17-0ba6-4b32-2222-d4d086b10722";

            Schema schema = Schema.Lookup(new Guid(guid));
            try
            {

                Entity entity = material.GetEntity(schema);
                string value = entity.Get<string>(schema.GetField("Technonicol"));

                if (value.StartsWith("TN_")) flag = true;
            }

            catch (Exception ex)
            {
            }
            return flag;
        }

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // Standard items
            UIApplication UiApp = commandData.Application;
            UIDocument UiDoc = UiApp.ActiveUIDocument;
            Application RevitApp = UiApp.Application;
            Document Doc = UiDoc.Document;
            Entitl.Command c = new Entitl.Command();
            // Entitl.Command runs first with the same data; any result other than Succeeded makes
            // this command return Failed before anything else happens.
            if (c.Execute(commandData, ref message, elements) != Result.Succeeded) return Result.Failed;

            if (Settings.Default.tnMode)
            {
                // The usage counter is incremented and saved before the view and roof checks, so
                // runs that end in Cancelled are counted too.
                Zalvovik.Core.TNStatistics.Default.roof_drafting += 1;
                Zalvovik.Core.TNStatistics.Default.Save();
            }

            if (Doc.ActiveView.ViewType == ViewType.DraftingView)
            {
                TaskDialog.Show("Предупреждение", "Активным видом сейчас является чертежный вид. Для продолжения работы данного инструмента нужно активизировать другой вид.");

                return Result.Cancelled;
            }

            RoofMainClasses RMC = new RoofMainClasses();

            // Проверим количество кровель в проекте. Если нет кровель, то выходим

            if (new FilteredElementCollector(Doc).OfCategory(BuiltInCategory.OST_Roofs).WhereElementIsNotElementType().GetElementCount() == 0)
            {
                TaskDialog.Show("Предупреждение!", "В проекте не найдены размещенные экземпляры кровли. Нечего обрабатывать");
                return Result.Cancelled;
            }
            foreach (Element z in new FilteredElementCollector(Doc)
                .OfCategory(BuiltInCategory.OST_Roofs).OfClass(typeof(RoofBase)))
            {
                RoofBase roofEl = (RoofBase)z;
                RMC.RoofsNumber++;
                RoofType roofItemType = roofEl.RoofType;
                // RoofsNumber counts every RoofBase, including those whose type has no compound
                // structure and is skipped here.
                if (roofItemType.GetCompoundStructure() == null) continue;

                if (Settings.Default.tnMode)
                {



                    foreach (CompoundStructureLayer thisLayer in roofItemType.GetCompoundStructure().GetLayers())
                    {
                        // Once a type is listed, its remaining layers and later roofs of the same
                        // type are skipped. A layer whose material id has the value -1 has no
                        // material and is passed over, and the first layer that qualifies adds the
                        // type and breaks out.
                        if (RMC.usedRooftypeList.Contains(roofItemType.Id)) continue;

                        if (Utils.GetValueOfID(thisLayer.MaterialId) == -1) continue;
                        if (HasTnSchema(Doc.GetElement(thisLayer.MaterialId) as Material))
                        {
                            RMC.usedRooftypeList.Add(roofItemType.Id);

                            break;
                        }

                    }
                }
                else
                {
                    // Outside tnMode, every type with a compound structure is listed, each id
                    // once.
                    if (!RMC.usedRooftypeList.Contains(roofItemType.Id))
                        RMC.usedRooftypeList.Add(roofItemType.Id);

                }
            }

            // если не найдено ниодной кровли

            if (Settings.Default.tnMode && !RMC.usedRooftypeList.Any())
            {
                TaskDialog td1 = new TaskDialog("Предупреждение");
                td1.MainContent = "В проекте на найдены кровли с материалами ТЕХНОНИКОЛЬ. В режиме действующей подписки ТЕХНО данная команда работает только с кровлями, где использованы <a href=\"https://nav.tn.ru/bim/stroitelnye-sistemy/katalog-sistem-revit/\">материалы ТЕХНОНИКОЛЬ</a>";
                td1.Show();

                return Result.Cancelled;
            }

            // Формируем коллекцию записываемых параметров

            foreach (Parameter TypePar in new FilteredElementCollector(Doc).OfClass(typeof(RoofType)).FirstElement().Parameters) // в случае типов


            {
                // Parameter names come from the first RoofType the collector returns, so only
                // parameters that type exposes are offered. Writable text parameters go to
                // MarkParameters and writable image parameters to ImageParameters.
                if (TypePar.Definition.GetDataType() == SpecTypeId.String.Text && !TypePar.IsReadOnly) RMC.MarkParameters.Add(TypePar.Definition.Name);
                if (TypePar.Definition.GetDataType() == SpecTypeId.Reference.Image && !TypePar.IsReadOnly) RMC.ImageParameters.Add(TypePar.Definition.Name);

            }

            // формируем коллекцию стилей линий

            foreach (Category lineSubCat in Doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories)
            {
                RMC.Linestyles.Add(new Roof_Clases.LinCat { Name = lineSubCat.Name, cat = lineSubCat });
            }

            // Формируем список стилей размеров

            foreach (DimensionType dimType in new FilteredElementCollector(Doc).OfClass(typeof(DimensionType)))
            {
                // Only linear dimension styles that have at least one similar type are offered.
                if (dimType.StyleType == DimensionStyleType.Linear && dimType.GetSimilarTypes().Count > 0) RMC.DimStyles.Add(new Roof_Clases.DimType { Name = dimType.Name, DType = dimType });
            }

            RoofsViewModel vm = new RoofsViewModel(commandData, RMC);
            // The window is owned by Revit's main window handle, and ShowDialog blocks until it
            // closes; Succeeded is returned however it was closed.
            RoofsWindow RW = new RoofsWindow(vm, RevitWindowHandleHelper.GetMainWindowHandle(UiApp));
            RW.ShowDialog();

            return Result.Succeeded;
        }
    }
}
