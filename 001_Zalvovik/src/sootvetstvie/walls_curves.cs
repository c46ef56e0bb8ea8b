/*
 * Holds a wall id and a door id together with three curve lists and a distance value.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace sootvetstvie
{
    public class walls_curves
    {
        public ElementId walls_ids { get; set; }

        public ElementId door_id { get; set; }

        public IList<Curve> curves_full { get; set; }

        public IList<Curve> curves_bez_dverei { get; set; }

        public IList<Curve> curves_itog { get; set; }
        public double dist { get; set; }
    }
}
