// Stand-in for the Revit API (the host program): component stairs with their runs and landings.
// Their solids are what a test puts in their geometry.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.Architecture
{
    public class Stairs : Element
    {
        /// <summary>Stand-in: a stair assembled from components; a test adds its runs and landings.</summary>
        public Stairs() : base(BuiltInCategory.OST_Stairs) { }

        /// <summary>Stand-in: the runs and landings the stair is made of.</summary>
        public List<ElementId> Runs { get; } = new List<ElementId>();
        public List<ElementId> Landings { get; } = new List<ElementId>();

        public static bool IsByComponent(Document document, ElementId stairsId) => document.GetElement(stairsId) is Stairs;

        public ICollection<ElementId> GetStairsRuns() => Runs.ToList();
        public ICollection<ElementId> GetStairsLandings() => Landings.ToList();
    }

    public class StairsRun : Element
    {
        private readonly CurveLoop _footprint;
        private readonly CurveLoop _path;

        /// <summary>Stand-in: a run with the outline of its footprint in plan and, if given, its walking path.</summary>
        public StairsRun(CurveLoop footprint, CurveLoop path = null)
        {
            _footprint = footprint;
            _path = path ?? new CurveLoop();
        }

        public CurveLoop GetFootprintBoundary() => CurveLoop.CreateViaCopy(_footprint);
        public CurveLoop GetStairsPath() => CurveLoop.CreateViaCopy(_path);
    }

    public class StairsLanding : Element
    {
    }
}
