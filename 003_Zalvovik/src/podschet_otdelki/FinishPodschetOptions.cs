/*
 * Carries the user's choices from the view model to the calculation service as one settable bag:
 * the rooms to process, which areas to compute, schedule and Excel switches, and the chosen door
 * and window parameter GUIDs.
 */
using Autodesk.Revit.DB.Architecture;
using System;
using System.Collections.Generic;

namespace podschet_otdelki
{
    public sealed class FinishPodschetOptions
    {
        public IList<Room> Rooms { get; set; }

        public bool CalculateWallArea { get; set; }

        public bool CalculateDoorsSlopeAreas { get; set; }

        public bool CalculateWindowsSlopeAreas { get; set; }

        public bool CreateSchedule { get; set; }

        public bool ExportToExcel { get; set; }

        public bool OpenExcel { get; set; }

        public bool RecalculateFloorFinishList { get; set; }

        public bool RecalculateCeilingFinishList { get; set; }

        /// <summary>
        /// Null when no parameter was chosen, and the calculation then leaves the door slope total
        /// at 0.
        /// </summary>
        public Guid? DoorParameterGuid { get; set; }

        public Guid? WindowParameterGuid { get; set; }
    }
}
