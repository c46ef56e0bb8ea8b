/*
 * Collects what the finish dialog needs from the active document. It gathers rooms from the whole
 * model and from the current selection, both filtered by the same rules, and the shared area
 * parameters found on a door instance and on a window instance. Prepare runs these collectors once
 * and packs the lists into a FinishPodschetPreparationResult, which the view model reads. A room
 * is kept only if it is placed, has a non-zero area and belongs to the phase named in the
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace podschet_otdelki
{
    public class FinishPodschetCommandService
    {
        private readonly UIDocument _uidoc;
        private readonly Document _doc;

        /// <summary>
        /// The UI document and document are captured once, so Prepare works on the document that
        /// was active when this service was built.
        /// </summary>
        public FinishPodschetCommandService(ExternalCommandData commandData)
        {
            CommandData = commandData;
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;
        }

        public ExternalCommandData CommandData { get; }

        public FinishPodschetPreparationResult Prepare()
        {
            var mainRooms = GetRoomsFromCollector(new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_Rooms));
            var selectedRooms = GetSelectedRooms();
            var doorParameters = GetAreaSharedParameters(BuiltInCategory.OST_Doors);
            var windowParameters = GetAreaSharedParameters(BuiltInCategory.OST_Windows);

            return new FinishPodschetPreparationResult(mainRooms, selectedRooms, doorParameters, windowParameters);
        }

        /// <summary>
        /// An empty selection returns early, because the id-based collector constructor does not
        /// accept an empty id set.
        /// </summary>
        private List<Room> GetSelectedRooms()
        {
            Selection selection = _uidoc.Selection;
            var selectedElementIds = selection.GetElementIds();
            if (!selectedElementIds.Any())
                return new List<Room>();

            return GetRoomsFromCollector(new FilteredElementCollector(_doc, selectedElementIds).OfCategory(BuiltInCategory.OST_Rooms));
        }

        /// <summary>
        /// Skips unplaced rooms (no location), rooms with an area of exactly 0, and rooms whose
        /// phase display text differs from the configured phase name; the comparison is exact and
        /// case-sensitive.
        /// </summary>
        private static List<Room> GetRoomsFromCollector(FilteredElementCollector collector)
        {
            var roomslist = new List<Room>();
            foreach (Room room in collector)
            {
                if (null == room) continue;
                if (null == room.Location) continue;
                if (room.Area.Equals(0)) continue;
                if (room.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename) continue;

                roomslist.Add(room);
            }
            return roomslist;
        }

        /// <summary>
        /// Only the first instance of the category is inspected, and its shared parameters with the
        /// Area data type are returned, so a parameter found on other instances but not on the
        /// first one is not offered. With no instances the list is empty, and the dialog then
        /// reports that slope calculation is impossible.
        /// </summary>
        private List<ParameterName> GetAreaSharedParameters(BuiltInCategory category)
        {
            var parameters = new List<ParameterName>();
            var collector = new FilteredElementCollector(_doc)
                .OfCategory(category)
                .WhereElementIsNotElementType();

            if (collector.GetElementCount() == 0)
                return parameters;

            foreach (Parameter parameter in collector.FirstElement().Parameters)
            {
                if (!parameter.IsShared) continue;
                if (!IsAreaParameter(parameter)) continue;
                parameters.Add(new ParameterName
                {
                    Name = parameter.Definition.Name,
                    ParameterGuid = parameter.GUID
                });
            }
            return parameters;
        }

        private static bool IsAreaParameter(Parameter parameter)
        {
            if (null == parameter || null == parameter.Definition) return false;
            // Compares the definition's data type to the Area spec, so length or volume parameters
            // are rejected.
            return parameter.Definition.GetDataType() == SpecTypeId.Area;
        }
    }

    /// <summary>
    /// Holder passed from Prepare to the view model; the lists are stored as they are given.
    /// </summary>
    public sealed class FinishPodschetPreparationResult
    {
        public FinishPodschetPreparationResult(
            IList<Autodesk.Revit.DB.Architecture.Room> mainRooms,
            IList<Autodesk.Revit.DB.Architecture.Room> selectedRooms,
            IList<ParameterName> doorParameters,
            IList<ParameterName> windowParameters)
        {
            MainRooms = mainRooms;
            SelectedRooms = selectedRooms;
            DoorParameters = doorParameters;
            WindowParameters = windowParameters;
        }

        public IList<Autodesk.Revit.DB.Architecture.Room> MainRooms { get; }
        public IList<Autodesk.Revit.DB.Architecture.Room> SelectedRooms { get; }
        public IList<ParameterName> DoorParameters { get; }
        public IList<ParameterName> WindowParameters { get; }
    }

    /// <summary>
    /// Name is what the user sees; ParameterGuid is what reaches the slope calculation and the
    /// saved settings.
    /// </summary>
    public sealed class ParameterName
    {
        public string Name { get; set; }
        public Guid ParameterGuid { get; set; }
    }
}
