/*
 * Static front for the dialog's stored options. Most properties read and write the FinishSettings
 * defaults and save on every set, so each assignment is persisted at once. The two slope flags are
 * plain static properties that live only in memory and are not saved.
 */
using System;
using Autodesk.Revit.UI;

namespace podschet_otdelki
{
	public static class FinishUISettings
	{
		/// <summary>
		/// Not stored: it starts as false when the class loads and is set by the view model from
		/// whether door parameters were found.
		/// </summary>
		public static bool CalculateDoorsSlopeAreas
		{
			get;
			set;
		}
		public static bool CalculateWindowsSlopeAreas
		{
			get;
			set;
		}
		/// <summary>
		/// Like the other stored options, each set calls Save immediately, so a series of
		/// assignments writes the settings once per assignment.
		/// </summary>
		public static bool CalculateWallArea
		{
			get
			{
				return Zalvovik.Finish_Podschet.FinishSettings.Default.CalculateWallArea;
			}
			set
			{
				Zalvovik.Finish_Podschet.FinishSettings.Default.CalculateWallArea = value;
				Zalvovik.Finish_Podschet.FinishSettings.Default.Save();
			}
		}
		public static bool CreateSchedule
		{
			get
			{
				return Zalvovik.Finish_Podschet.FinishSettings.Default.CreateSchedule;
			}
			set
			{
				Zalvovik.Finish_Podschet.FinishSettings.Default.CreateSchedule = value;
				Zalvovik.Finish_Podschet.FinishSettings.Default.Save();
			}
		}
		public static bool ExportToExcel
		{
			get
			{
				return Zalvovik.Finish_Podschet.FinishSettings.Default.ExportToExcel;
			}
			set
			{
				Zalvovik.Finish_Podschet.FinishSettings.Default.ExportToExcel = value;
				Zalvovik.Finish_Podschet.FinishSettings.Default.Save();
			}
		}
		public static bool OpenExcel
		{
			get
			{
				return Zalvovik.Finish_Podschet.FinishSettings.Default.OpenExcel;
			}
			set
			{
				Zalvovik.Finish_Podschet.FinishSettings.Default.OpenExcel = value;
				Zalvovik.Finish_Podschet.FinishSettings.Default.Save();
			}
		}
		public static bool RecalculateFloorFinishList
		{
			get
			{
				return Zalvovik.Finish_Podschet.FinishSettings.Default.RecalculateFloorFinishList;
			}
			set
			{
				Zalvovik.Finish_Podschet.FinishSettings.Default.RecalculateFloorFinishList = value;
				Zalvovik.Finish_Podschet.FinishSettings.Default.Save();
			}
		}
		public static bool RecalculateCeilingFinishList
		{
			get
			{
				return Zalvovik.Finish_Podschet.FinishSettings.Default.RecalculateCeilingFinishList;
			}
			set
			{
				Zalvovik.Finish_Podschet.FinishSettings.Default.RecalculateCeilingFinishList = value;
				Zalvovik.Finish_Podschet.FinishSettings.Default.Save();
			}
		}
		//путь экспорта в Excel
		public static string ExportFolderPath
		{
			get
			{
				return Zalvovik.Finish_Podschet.FinishSettings.Default.ExportFolderPath;
			}
			set
			{
				Zalvovik.Finish_Podschet.FinishSettings.Default.ExportFolderPath = value;
				Zalvovik.Finish_Podschet.FinishSettings.Default.Save();
			}
		}
		//выбранный параметр
		public static Guid LastDoorPArameterGuid
		{
			get
			{
				return Zalvovik.Finish_Podschet.FinishSettings.Default.LastDoorParameterGuid;
			}
			set
			{
				Zalvovik.Finish_Podschet.FinishSettings.Default.LastDoorParameterGuid = value;
				Zalvovik.Finish_Podschet.FinishSettings.Default.Save();
			}
		}
		//выбранный параметр
		public static Guid LastWindowPArameterGuid
		{
			get
			{
				return Zalvovik.Finish_Podschet.FinishSettings.Default.LastWindowParametersGuid;
			}
			set
			{
				Zalvovik.Finish_Podschet.FinishSettings.Default.LastWindowParametersGuid = value;
				Zalvovik.Finish_Podschet.FinishSettings.Default.Save();
			}
		}
	}
}
