/*
 * Writes a layer-by-layer text description of basic wall types into a shared type parameter on
 * walls. EnsureTypeBinding finds the parameter's definition, first by name in the document's
 * binding map and then by GUID among shared parameter elements. It then binds that definition to
 * the Walls category as a type parameter inside its own transaction. The two public update methods
 * differ only in which wall types they pick: types named in a set of mappings, or types whose type
 * mark equals a fixed value. Both pass the chosen types to one loop that builds and sets the text,
 * and setting a parameter needs a transaction that the caller opens.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;

namespace wall_finish
{
    internal static class WallCompositionService
    {
        /// <summary>
        /// The same name finds the binding in FindDefinition and the per-type parameter in
        /// UpdateWallTypeCompositions; the GUID is used only when no binding with this name exists.
        /// </summary>
        private const string CompositionParameterName = "Th_Состав отделочной стены";
        private static readonly Guid CompositionParameterGuid = new Guid("9b83d4ba-f27b-4a56-a1e7-f52b3289fa1b");

        /// <summary>
        /// Does nothing when no definition is found. When ReInsert reports failure, Insert is tried
        /// instead, so the call works whether or not the parameter was bound before.
        /// </summary>
        public static void EnsureTypeBinding(Application app, Document doc)
        {
            Definition definition = FindDefinition(doc);
            if (definition == null)
            {
                return;
            }

            CategorySet categories = app.Create.NewCategorySet();
            categories.Insert(doc.Settings.Categories.get_Item(BuiltInCategory.OST_Walls));
            TypeBinding binding = app.Create.NewTypeBinding(categories);

            using (Transaction transaction = new Transaction(doc, "Привязка состава отделочной стены к типам стен"))
            {
                transaction.Start();
                if (!doc.ParameterBindings.ReInsert(definition, binding))
                {
                    doc.ParameterBindings.Insert(definition, binding);
                }
                transaction.Commit();
            }
        }

        public static void UpdateMappedWallTypeCompositions(
            Document doc,
            IEnumerable<Wall_Clases.Soot> mappings)
        {
            // Drops null mappings and mappings without a wall type, and skips curtain and stacked
            // kinds. Grouping by the id string keeps one copy of a type used by several mappings,
            // so each type is written once.
            IEnumerable<WallType> wallTypes = mappings
                .Where(mapping => mapping != null)
                .Select(mapping => mapping.wallt)
                .Where(wallType => wallType != null && wallType.Kind == WallKind.Basic)
                .GroupBy(wallType => wallType.Id.ToString())
                .Select(group => group.First());

            UpdateWallTypeCompositions(doc, wallTypes);
        }

        public static void UpdateInternalFinishWallTypeCompositions(Document doc)
        {
            // Takes every basic wall type whose type mark equals the fixed text exactly; a missing
            // mark parameter gives null through the null-conditional and the type is skipped.
            IEnumerable<WallType> wallTypes = new FilteredElementCollector(doc)
                .OfClass(typeof(WallType))
                .Cast<WallType>()
                .Where(wallType => wallType.Kind == WallKind.Basic)
                .Where(wallType => wallType.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)?.AsString() == "внутренняя отделка");

            UpdateWallTypeCompositions(doc, wallTypes);
        }

        private static void UpdateWallTypeCompositions(Document doc, IEnumerable<WallType> wallTypes)
        {
            foreach (WallType wallType in wallTypes)
            {
                Parameter param = wallType.LookupParameter(CompositionParameterName);
                // Types without the parameter, for example before EnsureTypeBinding has run, and
                // types where it is read-only are left unchanged without an error.
                if (param == null || param.IsReadOnly)
                {
                    continue;
                }

                param.Set(GetWallTypeComposition(doc, wallType));
            }
        }

        /// <summary>
        /// Returns null when neither lookup finds the parameter; a name match in the bindings wins
        /// over the GUID search.
        /// </summary>
        private static Definition FindDefinition(Document doc)
        {
            BindingMap bindings = doc.ParameterBindings;
            DefinitionBindingMapIterator iterator = bindings.ForwardIterator();
            iterator.Reset();

            while (iterator.MoveNext())
            {
                if (iterator.Key.Name == CompositionParameterName)
                {
                    return iterator.Key;
                }
            }

            SharedParameterElement parameter = new FilteredElementCollector(doc)
                .OfClass(typeof(SharedParameterElement))
                .Cast<SharedParameterElement>()
                .FirstOrDefault(p => p.GuidValue == CompositionParameterGuid);

            return parameter == null ? null : parameter.GetDefinition();
        }

        /// <summary>
        /// Returns one numbered line per layer, in the order GetLayers gives, joined by newlines,
        /// e.g. "1. Plaster - 12.5 мм" then "2. Board - 12.5 мм". A type without a compound
        /// structure, or any layer whose material id resolves to no Material, yields the fixed
        /// prompt text instead of a partial list.
        /// </summary>
        private static string GetWallTypeComposition(Document doc, WallType wallType)
        {
            CompoundStructure structure = wallType.GetCompoundStructure();
            if (structure == null)
            {
                return "Уточните состав этой отделочной стены";
            }

            List<string> lines = new List<string>();
            int layerNumber = 1;

            foreach (CompoundStructureLayer layer in structure.GetLayers())
            {
                Material material = doc.GetElement(layer.MaterialId) as Material;
                if (material == null)
                {
                    return "Уточните состав этой отделочной стены";
                }

                string materialName = GetMaterialName(material);
                string widthText = GetLayerWidthText(layer);
                lines.Add(layerNumber.ToString(CultureInfo.CurrentCulture) + ". " + materialName + widthText);
                layerNumber++;
            }

            return string.Join(Environment.NewLine, lines);
        }

        private static string GetMaterialName(Material material)
        {
            string materialName = material.Name;
            // With the setting on, only the text after the last underscore is kept, so
            // "01_Finish_Plaster" becomes "Plaster"; names without an underscore pass through
            // unchanged.
            if (Zalvovik.Settings.Default.draft_DeletePrefix && materialName.Contains("_"))
            {
                materialName = materialName.Split('_').Last();
            }

            return materialName;
        }

        private static string GetLayerWidthText(CompoundStructureLayer layer)
        {
            // Converts Revit's internal feet to millimetres (1 ft = 304.8 mm) and keeps two
            // decimals: 0.041 ft gives 12.4968, shown as 12.5. Widths that round to 0 mm, such as
            // 0.4 mm, get no width suffix.
            double widthMm = Math.Round(layer.Width * 304.8, 2);
            if (Math.Round(widthMm) == 0)
            {
                return string.Empty;
            }

            return " - " + widthMm.ToString(CultureInfo.CurrentCulture) + " мм";
        }
    }
}
