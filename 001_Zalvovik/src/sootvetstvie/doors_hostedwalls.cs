/*
 * Pairs a door element id with a list of wall ids.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace sootvetstvie
{
    public class doors_hostedwalls
    {
        public ElementId door_id { get; set; }

        public List<ElementId> walls_ids { get; set; }
    }
}
