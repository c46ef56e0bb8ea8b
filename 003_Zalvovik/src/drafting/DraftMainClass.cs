/*
 * Holds drafting options for a Revit view model. Most properties pass straight through to
 * persisted application settings: each setter saves at once and raises a change notice so bound
 * controls refresh. Choice properties pair a public list, filled by other code, with a selection
 * stored in settings only as a string or name. Their getter finds the saved value in the list and
 * falls back to the first entry. Each list must hold at least one item before its selected getter
 * is read, because the fallback index throws on an empty list.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Core.Mvvm;
using static drafting.Draft_Clases;
using System.Collections.Generic;
using System.Linq;

namespace drafting
{
    /// <summary>
    /// Public list fields and auto-properties keep working state in memory only; they are neither
    /// saved nor announced through change notices.
    /// </summary>
    public class DraftMainClass : ObservableObject
    {
        //--- VM props -----

        public int FloorsNumber { get; set; }                                                  //parsing floors qunatity

        public List<Room> mainRooms = new List<Room>();                                         //parsed room that was created
        public List<ElementId> usedFloortypeList = new List<ElementId>();                       //floortype list




        public List<string> MarkParameters = new List<string>(); //list of standart desing parameters

        
        /// <summary>
        /// The getter matches the saved string exactly. When no entry matches, First throws, and
        /// the catch returns the first entry instead. For example, with the list holding "A" and
        /// "B" and "C" saved, the getter returns "A". The fallback is not written back, so settings
        /// still hold "C" until the setter runs.
        /// </summary>
        public string selectedMarkParameter
        {
            get
            {
				try
				{
					return MarkParameters.First(s => s == Zalvovik.Settings.Default.draft_FltNum );
				}
				catch
				{
					// This runs inside the catch, so on an empty list its own exception is not
					// caught and reaches the caller.
					return MarkParameters[0];
				}
				
            }
            set
            {
                // Any string is stored, even one missing from the list; such a value reads back as
                // the first entry.
                Zalvovik.Settings.Default.draft_FltNum = value;
                Zalvovik.Settings.Default.Save();
                // The name passed here must match the property name exactly, or bindings will not
                // refresh.
                OnPropertyChanged("selectedMarkParameter");
            }
        }




        public List<string> ImageParameters = new List<string>();      //list of apartment image

        
        /// <summary>
        /// Same lookup and first-entry fallback as the mark selection, keyed to the image setting.
        /// </summary>
        public string selectedImageParameter
        {
            get
            {
				try
				{
					return ImageParameters.First(s => s == Zalvovik.Settings.Default.draft_FltImage );
				}
				catch
				{

					return ImageParameters[0];
				}
            }
            set
            {
                Zalvovik.Settings.Default.draft_FltImage = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("selectedImageParameter");
            }
        }


        public List<string> FilterParameters = new List<string>();    //lis tof parameter of filtering

        
        /// <summary>
        /// Same lookup and first-entry fallback, keyed to the filter setting.
        /// </summary>
        public string selectedFilterParameter
        {
            get
            {
                try
                {
                    return FilterParameters.First(s => s == Zalvovik.Settings.Default.draft_filter );
                }
                catch
                {

                    return FilterParameters[0];
                }
            }
            set
            {
                Zalvovik.Settings.Default.draft_filter = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("selectedFilterParameter");
            }
        }





        /// <summary>
        /// Unlike the choice properties, plain flags and numbers read settings directly and need no
        /// list filled first.
        /// </summary>
        public bool FilterFloors  
        {
            get { return Zalvovik.Settings.Default.draft_FilterFloors; }

            set
            {
                Zalvovik.Settings.Default.draft_FilterFloors = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged("FilterFloors");
            }
        }



        public IList<LinCat> Linestyles = new List<LinCat>();
        /// <summary>
        /// The line style is saved by name, not as an object, so the getter rebuilds the selection
        /// by matching Name against the current list.
        /// </summary>
        public LinCat SelectedLinestyle
        {
            get
            {
                try
                {
                    // If two entries share a name, First returns the earliest one.
                    return Linestyles.First(s => s.Name == Zalvovik.Settings.Default.draft_Linest);
                }
                catch 
                {

                    return Linestyles[0];
                }
            }
            set
            {
                // The value must not be null, because its Name is read before anything is saved.
                Zalvovik.Settings.Default.draft_Linest = value.Name;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("SelectedLinestyle");
            }
        }

        public IList<DimType> DimStyles = new List<DimType>();
        /// <summary>
        /// Saved and restored by name with the same first-entry fallback as the line style, so the
        /// same non-null and non-empty rules apply.
        /// </summary>
        public DimType SelectedDimstyle
        {
            get
            {
                try
                {
                    return DimStyles.First(s => s.Name == Zalvovik.Settings.Default.draft_DimStyle);
                }
                catch 
                {

                    return DimStyles[0];
                }
            }
            set
            {
                Zalvovik.Settings.Default.draft_DimStyle = value.Name;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("SelectedDimstyle");
            }
        }


        /// <summary>
        /// No range check is made; any integer, including zero or a negative one, is stored as
        /// given.
        /// </summary>
        public int ImageSize
        {
            get { return Zalvovik.Settings.Default.draft_ImageSize; }
            set
            {
                Zalvovik.Settings.Default.draft_ImageSize = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("ImageSize");
            }
        }




        /// <summary>
        /// Stored as entered, with no validation.
        /// </summary>
        public int Scale
        {
            get { return Zalvovik.Settings.Default.draft_Scale; }
            set
            {
                Zalvovik.Settings.Default.draft_Scale = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("Scale");
            }
        }




        public string Prefix
        {
            get { return Zalvovik.Settings.Default.draft_Prefix; }
            set
            {
                Zalvovik.Settings.Default.draft_Prefix = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("Prefix");
            }
        }



        public bool SortFloors
        {
            get { return Zalvovik.Settings.Default.draft_SortFloors; }
            set
            {
                Zalvovik.Settings.Default.draft_SortFloors = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("SortFloors");
            }
        }



        /// <summary>
        /// Stored as a bare integer; the property itself gives no meaning to the values.
        /// </summary>
        public int FloorNameSourse
        {
            get { return Zalvovik.Settings.Default.draft_FloorNameSourse; }
            set
            {
                Zalvovik.Settings.Default.draft_FloorNameSourse = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("FloorNameSourse");
            }
        }


        //check for hosting room
        public bool CheckIsInRoom
        {
            get { return Zalvovik.Settings.Default.draft_CheckIsInRoom; }
            set
            {
                Zalvovik.Settings.Default.draft_CheckIsInRoom = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("CheckIsInRoom");
            }
        }

        //снова проверить площади
        public bool RecheckAreas
        {
            get { return Zalvovik.Settings.Default.draft_RecheckAreas; }
            set
            {
                Zalvovik.Settings.Default.draft_RecheckAreas = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("RecheckAreas");
            }
        }


        //создавать размеры
        public bool CreateDimensions
        {
            get { return Zalvovik.Settings.Default.draft_CreateDimensions; }
            set
            {
                Zalvovik.Settings.Default.draft_CreateDimensions = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("CreateDimensions");
            }
        }


        public bool CreateSchedule
        {
            get { return Zalvovik.Settings.Default.draft_CreateSchedule; }
            set
            {
                Zalvovik.Settings.Default.draft_CreateSchedule = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("CreateSchedule");
            }
        }


        /// <summary>
        /// Not saved to settings and raises no change notice, so it lasts only as long as this
        /// object.
        /// </summary>
        public List<string> blockedFloors = new List<string>();             //list for storing names of floors that was selected on the preselection

        /// <summary>
        /// A plain auto-property: setting it raises no change notice, so bound controls do not
        /// refresh on their own.
        /// </summary>
        public int prBarCounter { get; set; }                              //counter for progress bar


        //DeletePrefix
        public bool DeletePrefix
        {
            get { return Zalvovik.Settings.Default.draft_DeletePrefix ; }
            set
            {
                Zalvovik.Settings.Default.draft_DeletePrefix = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("DeletePrefix");
            }
        }


        /// <summary>
        /// Saved immediately on every change, like the other flags.
        /// </summary>
        public bool SuppresDuplicateWarnings
        {
            get { return Zalvovik.Settings.Default.draft_SuppresDuplicateWarnings ; }
            set
            {
                Zalvovik.Settings.Default.draft_SuppresDuplicateWarnings  = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("SuppresDuplicateWarnings");
            }
        }
        /// <summary>
        /// Setting this saves and notifies at once, with no check against the other options.
        /// </summary>
        public bool GetAllFloors
        {
            get { return Zalvovik.Settings.Default.draft_GetAllFloors;  }

            set
            {
                Zalvovik.Settings.Default.draft_GetAllFloors = value;
				Zalvovik.Settings.Default.Save();
                OnPropertyChanged("GetAllFloors");
            }
        }

    }
}
