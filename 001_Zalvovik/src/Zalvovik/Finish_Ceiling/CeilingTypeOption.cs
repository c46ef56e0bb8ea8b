/*
 * Wraps a Revit ceiling type with the text shown for it. Both are fixed at construction, so a list
 * can display the text and hand back the type.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace Zalvovik.Finish_Ceiling
{
    public class CeilingTypeOption
    {
        public CeilingTypeOption(CeilingType ceilingType, string displayName)
        {
            CeilingType = ceilingType;
            DisplayName = displayName;
        }
        public CeilingType CeilingType { get; }
        public string DisplayName { get; }
    }
}
