/*
 * Creates filled region types for roof drafting by duplicating the document's first
 * FilledRegionType and setting its fill pattern and colours. Pattern ids pass through
 * GetSafeFilledRegionPatternId, which tries the requested id, then an optional fallback, then the
 * document's first solid fill pattern. ApplyPattern retries once with the solid pattern if Revit
 * rejects the first one with an argument exception.
 */
using System.Linq;
using Autodesk.Revit.DB;

namespace roofs_drafting
{
    internal class Draft_Post2019
    {
        private const string ByCategoryFilledRegionTypeName = "draft_roof_По категории";
        public const string ByCategoryMaterialName = "По категории";

        /// <summary>
        /// Create FilledRegionType "По категории"
        /// </summary>
        public ElementId Create_FRT_ByCategory(Document doc)
        {
            // Returns the solid fill pattern id, not the id of the new type. First throws if the
            // document has no FilledRegionType to duplicate.
            var solidPattern = GetSolidFillPatternId(doc);
            var newFilledRegionType = (new FilteredElementCollector(doc)
                                          .OfClass(typeof(FilledRegionType))
                                          .First() as FilledRegionType)
                                              .Duplicate(ByCategoryFilledRegionTypeName) as FilledRegionType;

            ApplyPattern(newFilledRegionType, doc, solidPattern);

            return solidPattern;
        }
        public ElementId MatCutPattern(Material mat)
        {
            return mat.CutForegroundPatternId;
        }
        public bool IsValidFilledRegionPatternId(Document doc, ElementId patternId)
        {
            // True only for an id that resolves to a FillPatternElement in doc; a null doc, a null
            // id and InvalidElementId all give false.
            if (doc is null || patternId == null || patternId == ElementId.InvalidElementId)
            {
                return false;
            }

            return doc.GetElement(patternId) is FillPatternElement;
        }
        public ElementId GetSafeFilledRegionPatternId(
            Document doc,
            ElementId requestedPatternId,
            ElementId fallbackPatternId = null)
        {
            // Tries requestedPatternId, then fallbackPatternId, then the first solid fill. The
            // last step gives InvalidElementId when the document has no solid fill, so callers
            // must check the result.
            if (IsValidFilledRegionPatternId(doc, requestedPatternId))
            {
                return requestedPatternId;
            }

            if (IsValidFilledRegionPatternId(doc, fallbackPatternId))
            {
                return fallbackPatternId;
            }

            return GetSolidFillPatternId(doc);
        }
        public FilledRegionType CreatNewFilledRegion(ElementId forPatId, Document doc, string matName)
        {
            // The new type is named "draft_roof_" plus the material name, e.g. "draft_roof_Brick"
            // for material "Brick".
            var newFilledRegionType = (new FilteredElementCollector(doc)
                                          .OfClass(typeof(FilledRegionType))
                                          .First() as FilledRegionType)
                                          .Duplicate("draft_roof_" + matName) as FilledRegionType;
            ApplyPattern(newFilledRegionType, doc, forPatId);
            return newFilledRegionType;
        }
        private ElementId GetSolidFillPatternId(Document doc)
        {
            var solidPattern = new FilteredElementCollector(doc)
                .OfClass(typeof(FillPatternElement))
                .Cast<FillPatternElement>()
                .FirstOrDefault(fpt => fpt.GetFillPattern().IsSolidFill);

            // InvalidElementId signals that the document has no solid fill pattern.
            return solidPattern?.Id ?? ElementId.InvalidElementId;
        }
        private void ApplyPattern(FilledRegionType filledRegionType, Document doc, ElementId patternId)
        {
            // With no fallback, an unusable patternId resolves to the solid pattern. If none
            // exists, the duplicated type keeps the pattern it copied.
            var safePatternId = GetSafeFilledRegionPatternId(
                doc,
                patternId,
                fallbackPatternId: null);

            if (safePatternId == null || safePatternId == ElementId.InvalidElementId)
            {
                return;
            }

            try
            {
                ApplyPatternCore(filledRegionType, safePatternId);
            }
            catch (Autodesk.Revit.Exceptions.ArgumentException)
            {
                // On rejection, this retries once with the solid pattern. No second attempt is
                // made if the solid pattern is missing or is the id that just failed.
                var solidPattern = GetSolidFillPatternId(doc);
                if (solidPattern == null
                    || solidPattern == ElementId.InvalidElementId
                    || solidPattern == safePatternId)
                {
                    return;
                }

                ApplyPatternCore(filledRegionType, solidPattern);
            }
        }
        private void ApplyPatternCore(FilledRegionType filledRegionType, ElementId patternId)
        {
            var foregroundColor = new Autodesk.Revit.DB.Color(0, 0, 0);  // чёрный цвет
            var backgroundColor = new Autodesk.Revit.DB.Color(255, 255, 255); // белый цвет

            filledRegionType.ForegroundPatternId = patternId;  // Штриховка
            filledRegionType.ForegroundPatternColor = foregroundColor;

            // The background colour is still set, though no background pattern is assigned.
            filledRegionType.BackgroundPatternId = ElementId.InvalidElementId;  // Штриховка/заливка
            filledRegionType.BackgroundPatternColor = backgroundColor;

            filledRegionType.IsMasking = false;
        }
    }
}
