/*
 * Exposes the opening tool's options as properties backed by the application's Settings.Default
 * store. Each setter writes its value and saves at once, so changes persist without a separate
 * save call. The prefixes become type marks and the schedule flags decide whether schedules are
 * built.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;

namespace Proem_MainClasses;

    public class ProemUI
    {
        /// <summary>
        /// The prefix is prepended to each sequential type number, e.g. prefix "D" and number 3
        /// give "D3".
        /// </summary>
        public string prefixDoors
        {
            get => Zalvovik.Settings.Default.proem_prefixDoors;
            set
            {
                Zalvovik.Settings.Default.proem_prefixDoors = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public string prefixWindows
        {
            get => Zalvovik.Settings.Default.proem_prefixWindows;
            set
            {
                Zalvovik.Settings.Default.proem_prefixWindows = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public bool createScheduleDoor
        {
            get => Zalvovik.Settings.Default.proem_createScheduleDoor;
            set
            {
                Zalvovik.Settings.Default.proem_createScheduleDoor = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public bool createScheduleWindows
        {
            get => Zalvovik.Settings.Default.proem_createScheduleWindows;
            set
            {
                Zalvovik.Settings.Default.proem_createScheduleWindows = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public bool doorsAction
        {
            get => Zalvovik.Settings.Default.proem_doorsAction;
            set
            {
                Zalvovik.Settings.Default.proem_doorsAction = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public bool windowsAction
        {
            get => Zalvovik.Settings.Default.proem_windowsAction;
            set
            {
                Zalvovik.Settings.Default.proem_windowsAction = value;
                Zalvovik.Settings.Default.Save();
            }
        }
    }
