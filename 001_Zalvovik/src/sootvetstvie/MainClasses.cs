/*
 * Holds static shared state for matching room floor finishes to floor types. Callers set Document
 * and collectorOfRooms, then call InitializeFinishsAndFloors. That method collects the distinct
 * finish values of qualifying rooms and pairs each with the floor type whose label scores highest
 * by Dice coefficient. FloorsInfos supplies those candidates and rebuilds them on every read; in
 * tnMode it keeps only types with a layer material that passes HasTnSchema.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Zalvovik.Core;
using Zalvovik;
using Settings = Zalvovik.Settings;
using System.ComponentModel;
using Core;
using FuzzyStrings;

namespace sootvetstvie
{
    public static class MainClasses
    {
        public static Document Document { get; set; }
        public static IEnumerable<Room> collectorOfRooms { get; set; }
        public static Level SelectedLevel { get; set; }
        /// <summary>
        /// Queries the document anew on each access, so Document must already be set.
        /// </summary>
        public static List<Level> Levels => new FilteredElementCollector(Document)
            .OfClass(typeof(Level))
            .Cast<Level>()
            .ToList();

        /// <summary>
        /// InitializeFinishsAndFloors clears this list and then assigns a new instance, so anything
        /// still holding the old instance sees an empty list.
        /// </summary>
        public static BindingList<FinishAndFloor> FinishsAndFloors { get; set; } = new BindingList<FinishAndFloor>();

        /// <summary>
        /// Every get rescans all floor types and creates new FloorsInfo objects, so repeated reads
        /// cost a collector pass and return distinct instances.
        /// </summary>
        public static List<FloorsInfo> FloorsInfos
        {
            get
            {
                var result = new List<FloorsInfo>();
                if (Settings.Default.tnMode)
                {
                    foreach (var floor in new FilteredElementCollector(Document).OfClass(typeof(FloorType)))
                    {
                        // Foundation slabs are excluded in both modes.
                        if (((FloorType) floor).IsFoundationSlab) continue;
                        {
                            // A type is kept as soon as one layer qualifies; the break stops it
                            // being added once per matching layer.
                            foreach (CompoundStructureLayer layer in ((FloorType) floor).GetCompoundStructure()
                                .GetLayers())
                            {
                                // Layers whose material id is -1, the invalid element id, have no
                                // material to check.
                                if (Utils.GetValueOfID(layer.MaterialId) == -1) continue;
                                if (!(Document.GetElement(layer.MaterialId) as Material).HasTnSchema())
                                    continue;
                                else
                                {
                                    result.Add(new FloorsInfo(floor as FloorType));
                                    break;
                                }
                            }
                        }
                    }

                    return result;
                }
                else
                foreach (var floor in new FilteredElementCollector(Document).OfClass(typeof(FloorType)))
                {
                    if (((FloorType) floor).IsFoundationSlab) continue;

                    result.Add(new FloorsInfo(floor as FloorType));
                }

                return result;
            }
        }

        /// <summary>
        /// Requires collectorOfRooms, Document and the Settings parameter names to be set.
        /// </summary>
        public static void InitializeFinishsAndFloors()
        {
            FinishsAndFloors.Clear();
            var newFinishAndFloors = new BindingList<FinishAndFloor>();
            var roomfinishs = new List<string>();
            foreach (Room room in collectorOfRooms)
            {
                // Null rooms, unplaced rooms (no Location), zero-area rooms and rooms whose phase
                // text differs from Settings phasename are ignored.
                if (room == null) continue;

                if (room.Location == null) continue;

                if (room.Area.Equals(0)) continue;

                if (room.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Settings.Default.phasename)
                    continue;

                // Rooms with no value in the fl_finish parameter contribute a fixed placeholder
                // text instead of their finish.
                if (!room.LookupParameter(Settings.Default.fl_finish).HasValue)
                    roomfinishs.Add("Отделка не задана");
                else
                    roomfinishs.Add(room.LookupParameter(Settings.Default.fl_finish).AsString());
            }

            // Duplicates are removed and the list is sorted, so each finish yields at most one
            // row, in string order.
            roomfinishs = roomfinishs.Distinct().ToList();
            roomfinishs.Sort();
            foreach (var roomFinish in roomfinishs)
            {
                var coeff = 0d;
                FloorsInfo best = null;
                // Only a strictly higher score replaces the best, so the first type wins ties:
                // scores 0.2, 0.5, 0.5 pick the second type.
                foreach (var floorsInfo in FloorsInfos)
                {
                    var diceCoefficient = roomFinish.DiceCoefficient(floorsInfo.FloorNameAndStructure);
                    if (coeff < diceCoefficient)
                    {
                        coeff = diceCoefficient;
                        best = floorsInfo;
                    }
                }

                // Finishes are skipped when there is no floor type to assign.
                if (coeff == 0 && FloorsInfos.Count == 0) continue;

                // With zero similarity the first floor type becomes the default; the check above
                // keeps FloorsInfos[0] from being read on an empty list.
                if (coeff == 0)
                    newFinishAndFloors.Add(new FinishAndFloor()
                    {
                        Finish = roomFinish,
                        FloorsInfo = FloorsInfos[0],
                        Id = FloorsInfos[0].FloorType.Id.GetValueOfID()
                    });
                else
                    newFinishAndFloors.Add(new FinishAndFloor()
                    {
                        Finish = roomFinish,
                        FloorsInfo = best,
                        Id = best.FloorType.Id.GetValueOfID()
                    });
            }

            FinishsAndFloors = newFinishAndFloors;
        }

        /// <summary>
        /// Returns true only when the material holds an entity of the schema with this GUID whose
        /// Solbetix string starts with "TN_". Any exception while reading the entity or field gives
        /// false.
        /// </summary>
        public static bool HasTnSchema(this Material material)
        {
            var hasSolbetix = false;
            string guid = "796f2a17-0ba6-4b32-2222-d4d086b10722";
            Schema schema = Schema.Lookup(new Guid(guid));
            try
            {
                Entity entity = material.GetEntity(schema);

                string tnName = entity.Get<string>(schema.GetField("Solbetix"));
                if (tnName.StartsWith("TN_"))
                    hasSolbetix = true;
            }
            catch
            {
            }

            return hasSolbetix;
        }
    }
}
