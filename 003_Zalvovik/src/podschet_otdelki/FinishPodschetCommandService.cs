/*
 * Gathers the inputs the finish dialog needs before it opens: placed rooms of the configured phase
 * in the whole model and within the current selection, plus the shared area parameters that doors
 * and windows carry. Prepare runs these queries and packs them into an immutable
 * FinishPodschetPreparationResult. Both room lists pass through one shared filter, while each
 * parameter list comes from inspecting the first instance of its category.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalvovik;

namespace podschet_otdelki
{
    /// <summary>
    /// Read-only carrier handed from Prepare to the view model; the lists are stored as given.
    /// </summary>
    public sealed class FinishPodschetPreparationResult
    {
        public FinishPodschetPreparationResult(
            IList<Room> mainRooms,
            IList<Room> selectedRooms,
            IList<ParameterName> doorParameters,
            IList<ParameterName> windowParameters)
        {
            MainRooms = mainRooms;
            SelectedRooms = selectedRooms;
            DoorParameters = doorParameters;
            WindowParameters = windowParameters;
        }

        public IList<Room> MainRooms { get; }

        public IList<Room> SelectedRooms { get; }

        public IList<ParameterName> DoorParameters { get; }

        public IList<ParameterName> WindowParameters { get; }
    }

    public class FinishPodschetCommandService
    {
        private readonly UIDocument _uidoc;
        private readonly Document _doc;

        public FinishPodschetCommandService(ExternalCommandData commandData)
        {
            CommandData = commandData;
            _uidoc = commandData.Application.ActiveUIDocument;
            _doc = _uidoc.Document;
        }

        public ExternalCommandData CommandData { get; }

        /// <summary>
        /// Selected rooms are filtered from the selection, not from mainRooms, but both pass the
        /// same room checks, so a qualifying selected room appears in both lists.
        /// </summary>
        public FinishPodschetPreparationResult Prepare()
        {
            List<Room> mainRooms = GetRoomsFromCollector(
                new FilteredElementCollector(_doc).OfCategory(BuiltInCategory.OST_Rooms));

            List<Room> selectedRooms = GetSelectedRooms();
            List<ParameterName> doorParameters = GetAreaSharedParameters(BuiltInCategory.OST_Doors);
            List<ParameterName> windowParameters = GetAreaSharedParameters(BuiltInCategory.OST_Windows);

            return new FinishPodschetPreparationResult(
                mainRooms,
                selectedRooms,
                doorParameters,
                windowParameters);
        }

        private List<Room> GetSelectedRooms()
        {
            Selection selection = _uidoc.Selection;
            ICollection<ElementId> selectedElementIds = selection.GetElementIds();
            // A FilteredElementCollector built from an empty id collection throws in the Revit
            // API, so an empty selection returns an empty list here instead.
            if (!selectedElementIds.Any())
            {
                return new List<Room>();
            }

            return GetRoomsFromCollector(
                new FilteredElementCollector(_doc, selectedElementIds).OfCategory(BuiltInCategory.OST_Rooms));
        }

        /// <summary>
        /// Keeps only rooms usable for finish calculation. It skips unplaced rooms with no
        /// Location, rooms whose Area is exactly 0 (such as unenclosed ones) and rooms whose phase
        /// display name differs from the saved phase name.
        /// </summary>
        private static List<Room> GetRoomsFromCollector(FilteredElementCollector collector)
        {
            List<Room> rooms = new List<Room>();

            foreach (Room room in collector)
            {
                if (room == null || room.Location == null)
                {
                    continue;
                }

                if (room.Area.Equals(0))
                {
                    continue;
                }

                // The comparison uses the displayed phase name, so if the phase or the saved
                // setting is renamed, no room matches.
                if (room.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Settings.Default.phasename)
                {
                    continue;
                }

                rooms.Add(room);
            }

            return rooms;
        }

        private List<ParameterName> GetAreaSharedParameters(BuiltInCategory category)
        {
            List<ParameterName> parameters = new List<ParameterName>();
            FilteredElementCollector categoryCollector = new FilteredElementCollector(_doc)
                .OfCategory(category)
                .WhereElementIsNotElementType();

            // A category with no instances yields an empty list, which the view model shows as
            // slope calculation being unavailable.
            if (categoryCollector.GetElementCount() == 0)
            {
                return parameters;
            }

            // Only the first instance is inspected, so a shared area parameter is listed only if
            // that element has it. Parameters present only on other instances are not seen.
            foreach (Parameter parameter in categoryCollector.FirstElement().Parameters)
            {
                if (parameter.IsShared)
                {
                    if (IsAreaParameter(parameter))
                    {
                        parameters.Add(new ParameterName
                        {
                            Name = parameter.Definition.Name,
                            ParameterGuid = parameter.GUID
                        });
                    }
                }
            }

            return parameters;
        }

        private static bool IsAreaParameter(Parameter parameter)
        {
            if (parameter == null || parameter.Definition == null)
            {
                return false;
            }

            // Matches on the data type identifier, so any shared parameter of area spec qualifies
            // regardless of its name.
            return parameter.Definition.GetDataType() == SpecTypeId.Area;
        }
    }

    /// <summary>
    /// Pairs a display name with the shared parameter GUID, and the GUID is what later selects the
    /// value on doors and windows.
    /// </summary>
    public sealed class ParameterName
    {
        public string Name { get; set; }

        public Guid ParameterGuid { get; set; }
    }
}
