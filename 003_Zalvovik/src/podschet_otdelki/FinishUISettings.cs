/*
 * Exposes the finish dialog's saved choices as static properties that read and write
 * FinishSettings.Default. Every persisted setter calls Save right away, so each assignment is
 * written to storage. The two slope flags are plain static properties held only in memory.
 */
using System;
using Zalvovik.Finish_Podschet;

namespace podschet_otdelki
{
    public static class FinishUISettings
    {
        /// <summary>
        /// Not persisted: the view model sets it from whether door parameters exist, and the value
        /// is lost when the host process ends.
        /// </summary>
        public static bool CalculateDoorsSlopeAreas { get; set; }

        public static bool CalculateWindowsSlopeAreas { get; set; }

        /// <summary>
        /// Write-through pattern shared by the properties below. The getter reads the current
        /// setting and the setter assigns it and saves immediately, so no separate save step is
        /// needed, but every change costs a save.
        /// </summary>
        public static bool CalculateWallArea
        {
            get
            {
                return FinishSettings.Default.CalculateWallArea;
            }
            set
            {
                FinishSettings.Default.CalculateWallArea = value;
                FinishSettings.Default.Save();
            }
        }

        public static bool CreateSchedule
        {
            get
            {
                return FinishSettings.Default.CreateSchedule;
            }
            set
            {
                FinishSettings.Default.CreateSchedule = value;
                FinishSettings.Default.Save();
            }
        }

        public static bool ExportToExcel
        {
            get
            {
                return FinishSettings.Default.ExportToExcel;
            }
            set
            {
                FinishSettings.Default.ExportToExcel = value;
                FinishSettings.Default.Save();
            }
        }

        public static bool OpenExcel
        {
            get
            {
                return FinishSettings.Default.OpenExcel;
            }
            set
            {
                FinishSettings.Default.OpenExcel = value;
                FinishSettings.Default.Save();
            }
        }

        public static bool RecalculateFloorFinishList
        {
            get
            {
                return FinishSettings.Default.RecalculateFloorFinishList;
            }
            set
            {
                FinishSettings.Default.RecalculateFloorFinishList = value;
                FinishSettings.Default.Save();
            }
        }

        public static bool RecalculateCeilingFinishList
        {
            get
            {
                return FinishSettings.Default.RecalculateCeilingFinishList;
            }
            set
            {
                FinishSettings.Default.RecalculateCeilingFinishList = value;
                FinishSettings.Default.Save();
            }
        }

        /// <summary>
        /// May hold a folder that no longer exists. The view model checks it with Directory.Exists,
        /// and only when exporting.
        /// </summary>
        public static string ExportFolderPath
        {
            get
            {
                return FinishSettings.Default.ExportFolderPath;
            }
            set
            {
                FinishSettings.Default.ExportFolderPath = value;
                FinishSettings.Default.Save();
            }
        }

        /// <summary>
        /// GUID of the door parameter chosen last, which the view model uses to preselect it the
        /// next time the dialog opens.
        /// </summary>
        public static Guid LastDoorPArameterGuid
        {
            get
            {
                return FinishSettings.Default.LastDoorParameterGuid;
            }
            set
            {
                FinishSettings.Default.LastDoorParameterGuid = value;
                FinishSettings.Default.Save();
            }
        }

        /// <summary>
        /// Backed by the setting LastWindowParametersGuid, whose name differs from the property's,
        /// so renaming either side must keep this mapping.
        /// </summary>
        public static Guid LastWindowPArameterGuid
        {
            get
            {
                return FinishSettings.Default.LastWindowParametersGuid;
            }
            set
            {
                FinishSettings.Default.LastWindowParametersGuid = value;
                FinishSettings.Default.Save();
            }
        }
    }
}
