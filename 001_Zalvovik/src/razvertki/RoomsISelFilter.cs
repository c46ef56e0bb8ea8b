/*
 * Selection filter that lets the user pick only elements whose category id value equals -2000160
 * and refuses every reference pick.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Core;

namespace razvertki
{
    public class RoomsISelFilter : ISelectionFilter
    {
        public bool AllowElement(Element elem)
        {
            if (Utils.GetValueOfID(elem.Category.Id) == -2000160)
            {
                return true;
            }
            else { return false; }
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            return false;
        }
    }

}
