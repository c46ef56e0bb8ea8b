/*
 * Creates drafting filled region types by duplicating the first filled region type in the document
 * and giving the copy a black foreground fill pattern, with no background pattern and no masking.
 * A requested pattern id is used only if it resolves to a FillPatternElement. Otherwise a fallback
 * id or the document's solid fill pattern takes its place. ApplyPattern wraps the actual property
 * writes so that a rejected pattern is retried once with the solid fill.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;

namespace drafting;

/// <summary>
/// Работа с материалами Revit и штриховками
/// </summary>
internal class Draft_Post2019
{
    /// <summary>
    /// Name of the type made by Create_FRT_ByCategory; the "draft_" prefix matches the names
    /// CreatNewFilledRegion builds from material names.
    /// </summary>
    private const string ByCategoryFilledRegionTypeName = "draft_По категории";
    public const string ByCategoryMaterialName = "По категории";
    /// <summary>
    /// Создает штриховку по категории
    /// </summary>
    public ElementId Create_FRT_ByCategory(Document doc)
    {
        var _solid_PatId = GetSolidFillPatternId(doc);
        // First() throws if the document has no filled region type at all; the type found is used
        // only as a template for Duplicate.
        var new_FRT = new FilteredElementCollector(doc)
            .OfClass(typeof(FilledRegionType)).First() as FilledRegionType;
        var FR_Type = new_FRT.Duplicate(ByCategoryFilledRegionTypeName) as FilledRegionType;
        ApplyPattern(FR_Type, doc, _solid_PatId);
        
        // Returns the solid fill pattern id, not the new type, and InvalidElementId when the
        // document has no solid fill pattern.
        return _solid_PatId;
    }
    /// <summary>
    /// Получает ID штриховки разреза для конкретного материала
    /// </summary>
    public ElementId MatCutPattern(Material mat)
    {
        // Only the cut foreground pattern is read and it is not checked here; an id that is
        // invalid or missing is later replaced by GetSafeFilledRegionPatternId.
        ElementId pattId = mat.CutForegroundPatternId;
        return pattId;
    }

    public bool IsValidFilledRegionPatternId(Document doc, ElementId patternId)
    {
        if (doc == null || patternId == null || patternId == ElementId.InvalidElementId)
            return false;

        // An id that exists but points to an element of another class also counts as invalid.
        return doc.GetElement(patternId) is FillPatternElement;
    }

    /// <summary>
    /// Tries the requested id, then the fallback, then the solid fill. For example, a requested
    /// pattern that no longer exists, with no fallback, yields the solid fill id, or
    /// InvalidElementId if the document has none.
    /// </summary>
    public ElementId GetSafeFilledRegionPatternId(Document doc, ElementId requestedPatternId, ElementId fallbackPatternId = null)
    {
        if (IsValidFilledRegionPatternId(doc, requestedPatternId))
            return requestedPatternId;

        if (IsValidFilledRegionPatternId(doc, fallbackPatternId))
            return fallbackPatternId;

        return GetSolidFillPatternId(doc);
    }
    
    /// <summary>
    /// Создает штриховку для выбранного материала 
    /// </summary>
    public FilledRegionType CreatNewFilledRegion(ElementId forPatId, Document doc, string matName)
    {
        var new_FRT = new FilteredElementCollector(doc)
            .OfClass(typeof(FilledRegionType)).First() as FilledRegionType;
        var FR_Type = new_FRT.Duplicate("draft_" + matName) as FilledRegionType;

        // The pattern id is validated inside ApplyPattern, so an invalid forPatId ends up as the
        // solid fill.
        ApplyPattern(FR_Type, doc, forPatId);

        return FR_Type;
    }

    private ElementId GetSolidFillPatternId(Document doc)
    {
        var solidFillPattern = new FilteredElementCollector(doc)
            .OfClass(typeof(FillPatternElement))
            .Cast<FillPatternElement>()
            .FirstOrDefault(fpt => fpt.GetFillPattern().IsSolidFill);

        return solidFillPattern != null ? solidFillPattern.Id : ElementId.InvalidElementId;
    }

    private void ApplyPattern(FilledRegionType filledRegionType, Document doc, ElementId patternId)
    {
        // No fallback is passed, so an invalid patternId goes straight to the solid fill.
        var safePatternId = GetSafeFilledRegionPatternId(doc, patternId);
        // If neither the given id nor a solid fill exists, the type keeps the pattern copied from
        // its template.
        if (safePatternId == null || safePatternId == ElementId.InvalidElementId)
            return;

        try
        {
            ApplyPatternCore(filledRegionType, safePatternId);
        }
        catch (ArgumentException)
        {
            var solidPatternId = GetSolidFillPatternId(doc);
            // The retry is skipped when the solid fill is the id that was just rejected, so the
            // same failing assignment is not repeated; an exception from the retry propagates to
            // the caller.
            if (solidPatternId == null || solidPatternId == ElementId.InvalidElementId || solidPatternId == safePatternId)
                return;

            ApplyPatternCore(filledRegionType, solidPatternId);
        }
    }

    private void ApplyPatternCore(FilledRegionType filledRegionType, ElementId patternId)
    {
        var foregroundColor = new Color(0, 0, 0);
        var backgroundColor = new Color(255, 255, 255);

        filledRegionType.ForegroundPatternId = patternId;
        filledRegionType.ForegroundPatternColor = foregroundColor;
        // The background pattern is cleared and masking is turned off, so the region shows only
        // the black foreground pattern and does not hide elements beneath it.
        filledRegionType.BackgroundPatternId = ElementId.InvalidElementId;
        filledRegionType.BackgroundPatternColor = backgroundColor;
        filledRegionType.IsMasking = false;
    }

}
