/*
 * Creates drafting filled region types by duplicating the first filled region type found in the
 * document and giving the copy a foreground fill pattern with fixed black and white colors. Before
 * use, every requested pattern id goes through a check: the requested id, then an optional
 * fallback, then the document's first solid fill pattern. If Revit still rejects the pattern with
 * an ArgumentException, the solid fill is tried once more. Duplicate and the property setters
 * change the document, so callers must have an open transaction.
 */
using Autodesk.Revit.DB;

using System.Linq;



namespace drafting
{
internal class Draft_Post2019
{
    /// <summary>
    /// Full name of the duplicated by-category type; a second call fails once a type with this name
    /// exists, because Revit's Duplicate rejects a name already in use.
    /// </summary>
    private const string ByCategoryFilledRegionTypeName = "draft_По категории";
    public const string ByCategoryMaterialName = "По категории";

    /// <summary>
    /// Looks up the solid fill before duplicating and returns that pattern id, not the new type.
    /// With no solid fill it returns InvalidElementId, and the copy keeps the pattern settings it
    /// inherited.
    /// </summary>
    public ElementId Create_FRT_ByCategory(Document doc)
    {
        ElementId id_sfp_s = GetSolidFillPatternId(doc);

        // First() throws when the document has no filled region type. Duplicate copies the
        // source's settings, which ApplyPatternCore then overwrites.
        FilledRegionType FRT_ByCat = (new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).First() as FilledRegionType).Duplicate(ByCategoryFilledRegionTypeName) as FilledRegionType;

        ApplyPattern(FRT_ByCat, doc, id_sfp_s);

        return id_sfp_s;
    }



    public ElementId MatCutPattern(Material mat)
    {
        return mat.CutForegroundPatternId;
    }

    /// <summary>
    /// True only when the id resolves to a FillPatternElement; a missing element or another element
    /// kind gives false.
    /// </summary>
    public bool IsValidFilledRegionPatternId(Document doc, ElementId patternId)
    {
        if (doc == null || patternId == null || patternId == ElementId.InvalidElementId)
            return false;

        return doc.GetElement(patternId) is FillPatternElement;
    }

    /// <summary>
    /// Example: requested id invalid, fallback valid → fallback; both invalid → solid fill, or
    /// InvalidElementId when the document has none.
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
    /// The type name is "draft_" plus matName, so "Concrete" gives "draft_Concrete"; a forPatId
    /// that isn't a fill pattern falls back to solid fill.
    /// </summary>
    public FilledRegionType CreatNewFilledRegion(ElementId forPatId, Document doc, string matName)
    {
        FilledRegionType dublicateFRT = (new FilteredElementCollector(doc).OfClass(typeof(FilledRegionType)).First() as FilledRegionType).Duplicate("draft_" + matName) as FilledRegionType;
        ApplyPattern(dublicateFRT, doc, forPatId);
        return dublicateFRT;
    }

    /// <summary>
    /// Returns the first fill pattern whose definition is solid, or InvalidElementId when none
    /// exists.
    /// </summary>
    private ElementId GetSolidFillPatternId(Document doc)
    {
        FillPatternElement fpe = new FilteredElementCollector(doc)
            .OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
            .FirstOrDefault(fpt => fpt.GetFillPattern().IsSolidFill);
        return fpe != null ? fpe.Id : ElementId.InvalidElementId;
    }

    private void ApplyPattern(FilledRegionType filledRegionType, Document doc, ElementId patternId)
    {
        ElementId safePatternId = GetSafeFilledRegionPatternId(doc, patternId);

        // No usable pattern at all: the type is left with whatever it copied.
        if (safePatternId == null || safePatternId == ElementId.InvalidElementId)
            return;

        try
        {
            ApplyPatternCore(filledRegionType, safePatternId);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException)
        {
            ElementId fallbackPatternId = GetSolidFillPatternId(doc);

            // Skips the retry when the solid fill is the very id that was just rejected, since it
            // would fail the same way.
            if (fallbackPatternId == null || fallbackPatternId == ElementId.InvalidElementId || fallbackPatternId == safePatternId)
                return;

            ApplyPatternCore(filledRegionType, fallbackPatternId);
        }
    }

    /// <summary>
    /// Sets a black foreground with the given pattern, a white background with no background
    /// pattern, and masking off.
    /// </summary>
    private void ApplyPatternCore(FilledRegionType filledRegionType, ElementId patternId)
    {
        var foregroundPatternColor = new Color(0, 0, 0);
        var backgroundPatternColor = new Color(255, 255, 255);

        filledRegionType.ForegroundPatternId = patternId;
        filledRegionType.ForegroundPatternColor = foregroundPatternColor;
        filledRegionType.BackgroundPatternId = ElementId.InvalidElementId;
        filledRegionType.BackgroundPatternColor = backgroundPatternColor;
        filledRegionType.IsMasking = false;
    }
}
}
