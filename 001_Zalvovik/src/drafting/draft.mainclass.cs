/*
 * Holds the options for a drafting command in Revit and exposes them to a bound view through
 * ObservableObject notifications. Most properties are thin wrappers over the application's
 * Settings.Default. Each of their setters writes the value, saves the settings at once and raises
 * a change notification, so every edit persists immediately. The selection properties turn a
 * stored name into an entry of one of the candidate lists held in the public fields at the bottom.
 * Those lists must be filled before the selection getters are read, because an empty list makes
 * the fallback throw.
 */
using System.Collections.Generic;
using System.Linq;
using Zalvovik;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Core;
using Core.Mvvm;
using Draft_Clases;

namespace drafting
{
    public class DraftMainClass : ObservableObject
    {
        #region MainProperties
        /// <summary>
        /// Plain auto-property: unlike the settings-backed properties, it is neither saved nor
        /// announced through OnPropertyChanged.
        /// </summary>
        public int FloorsNumber { get; set; }
        /// <summary>
        /// The stored parameter name is only honoured if it still exists in MarkParameters.
        /// Otherwise the first candidate is shown, while the stale name stays in the settings until
        /// a new value is set.
        /// </summary>
        public string selectedMarkParameter
        {
            get
            {
                string s;
                try
                {
                    // First throws InvalidOperationException when no candidate equals the stored
                    // name, and that exception is what sends control to the fallback below.
                    s = MarkParameters.First(s => s == Zalvovik.Settings.Default.draft_FltNum);

                }
                catch
                {
                    // Runs outside the try, so an empty MarkParameters list raises
                    // ArgumentOutOfRangeException to the caller. For example, with candidates "A"
                    // and "B" and a stored "X", the getter returns "A".
                    s = MarkParameters[0];
                }
                return s;


            }
            set
            {
                // The setter does not check the value against MarkParameters, so any string is
                // persisted. The getter then masks it if it is not a candidate.
                Zalvovik.Settings.Default.draft_FltNum = value;
                Settings.Default.Save();
                OnPropertyChanged("selectedMarkParameter");
            }
        }

        /// <summary>
        /// Uses the same lookup-then-first-entry fallback as selectedMarkParameter, but against
        /// ImageParameters and the draft_FltImage setting.
        /// </summary>
        public string selectedImageParameter
        {
            get
            {
                string s;
                try
                {
                    s = ImageParameters.First(s => s == Zalvovik.Settings.Default.draft_FltImage);

                }
                catch
                {
                    s = ImageParameters[0];
                }
                return s;
            }
            set
            {
                Settings.Default.draft_FltImage = value;
                Settings.Default.Save();
                OnPropertyChanged("selectedImageParameter");
            }
        }

        /// <summary>
        /// Uses the same lookup and fallback against FilterParameters and the draft_filter setting.
        /// An empty list makes the getter throw.
        /// </summary>
        public string selectedFilterParameter
        {
            get
            {
                string s;
                try
                {
                    s = FilterParameters.First(s => s == Zalvovik.Settings.Default.draft_filter);

                }
                catch
                {
                    s = FilterParameters[0];
                }
                return s;
            }
            set
            {
                Settings.Default.draft_filter = value;
                Settings.Default.Save();
                OnPropertyChanged("selectedFilterParameter");
            }
        }

        public bool FilterFloors
        {
            get
            {
                return Settings.Default.draft_FilterFloors;
                
            }
            set
            {
                Settings.Default.draft_FilterFloors = value;
                Settings.Default.Save();
                OnPropertyChanged("FilterFloors");
            }
        }


        /// <summary>
        /// Matches by the Name of each LinCat rather than by object identity, so only the name
        /// survives between sessions.
        /// </summary>
        public LinCat SelectedLinestyle
        {
            get
            {
                LinCat l;
                try
                {
                    l = Linestyles.First(s => s.Name == Settings.Default.draft_Linest);
                }
                catch
                {
                    // Falls back to the first line style when the saved name is absent. This
                    // fallback fails if Linestyles is empty.
                    l = Linestyles[0];
                }

                return l;
            }
            set
            {
                // The setter dereferences value.Name, so the bound view must assign a non-null
                // LinCat.
                Settings.Default.draft_Linest = value.Name;
                Settings.Default.Save();
                OnPropertyChanged("SelectedLinestyle");
            }
        }

        /// <summary>
        /// Applies the same name-based persistence to DimType entries from DimStyles, with the
        /// first entry as the fallback.
        /// </summary>
        public DimType SelectedDimstyle
        {
            get
            {
                DimType l;
                try
                {
                    l = DimStyles.First(s => s.Name == Settings.Default.draft_DimStyle);
                }
                catch
                {
                    l = DimStyles[0];
                }

                return l;
            }
            set
            {
                // The setter requires a non-null DimType because only its Name is stored.
                Settings.Default.draft_DimStyle = value.Name;
                Settings.Default.Save();
                OnPropertyChanged("SelectedDimstyle");
            }
        }

        /// <summary>
        /// Stored and returned as-is, with no range check on the integer.
        /// </summary>
        public int ImageSize
        {
            get
            {
                return Settings.Default.draft_ImageSize;
            }
            set
            {
                Settings.Default.draft_ImageSize = value;
                Settings.Default.Save();
                OnPropertyChanged("ImageSize");
            }
        }

        /// <summary>
        /// Like ImageSize, any integer, including zero or a negative value, is saved unchanged.
        /// </summary>
        public int Scale
        {
            get
            {
                return Settings.Default.draft_Scale;
            }
            set
            {
                Settings.Default.draft_Scale = value;
                Settings.Default.Save();
                OnPropertyChanged("Scale");
            }
        }

        public string Prefix
        {
            get
            {
                return Settings.Default.draft_Prefix;

            }
            set
            {
                Settings.Default.draft_Prefix = value;
                Settings.Default.Save();
                OnPropertyChanged("Prefix");
            }
        }



        public bool SortFloors
        {
            get
            {
                return Settings.Default.draft_SortFloors;
                
            }
            set
            {
                Settings.Default.draft_SortFloors = value;
                Settings.Default.Save();
                OnPropertyChanged("SortFloors");
            }
        }

        /// <summary>
        /// An integer setting passed straight through to Settings.Default. The class itself gives
        /// the number no meaning.
        /// </summary>
        public int FloorNameSourse
        {
            get
            {
                return Settings.Default.draft_FloorNameSourse;
            }
            set
            {
                Settings.Default.draft_FloorNameSourse = value;
                Settings.Default.Save();
                OnPropertyChanged("FloorNameSourse");
            }
        }

        public bool CheckIsInRoom
        {
            get
            {
                return Settings.Default.draft_CheckIsInRoom;
            }
            set
            {
                Settings.Default.draft_CheckIsInRoom = value;
                Settings.Default.Save();
                OnPropertyChanged("CheckIsInRoom");
            }
        }

        public bool RecheckAreas
        {
            get
            {
                return Settings.Default.draft_RecheckAreas;
                
            }
            set
            {
                Settings.Default.draft_RecheckAreas = value;
                Settings.Default.Save();
                OnPropertyChanged("RecheckAreas");
            }
        }

        public bool CreateDimensions
        {
            get
            {
                return Settings.Default.draft_CreateDimensions;
                
            }
            set
            {
                Settings.Default.draft_CreateDimensions = value;
                Settings.Default.Save();
                OnPropertyChanged("CreateDimensions");
            }
        }

        public bool CreateSchedule
        {
            get
            {
                return Settings.Default.draft_CreateSchedule;
                
            }
            set
            {
                Settings.Default.draft_CreateSchedule = value;
                Settings.Default.Save();
                OnPropertyChanged("CreateSchedule");
            }
        }

        /// <summary>
        /// Auto-property with no notification, so a bound view does not see changes to it through
        /// OnPropertyChanged.
        /// </summary>
        public int prBarCounter { get; set; }


        public bool DeletePrefix
        {
            get
            {
                return Settings.Default.draft_DeletePrefix;
                
            }
            set
            {
                Settings.Default.draft_DeletePrefix = value;
                Settings.Default.Save();
                OnPropertyChanged("DeletePrefix");
            }
        }

        /// <summary>
        /// Persisted like the other flags. Nothing in this class reads it.
        /// </summary>
        public bool SuppresDuplicateWarnings
        {
            get
            {
                return Settings.Default.draft_SuppresDuplicateWarnings;
            }
            set
            {
                Settings.Default.draft_SuppresDuplicateWarnings = value;
                Settings.Default.Save();
                OnPropertyChanged("SuppresDuplicateWarnings");
            }
        }

        public bool GetAllFloors
        {
            get
            {
                return Settings.Default.draft_GetAllFloors;

            }
            set
            {
                Settings.Default.draft_GetAllFloors = value;
                Settings.Default.Save();
                OnPropertyChanged("GetAllFloors");
            }
        }

        #endregion
        //поля основного класса

        public List<string> blockedFloors = new List<string>();
        /// <summary>
        /// Public mutable fields, not properties, so the view gets no change notification when they
        /// are filled or altered.
        /// </summary>
        public List<Room> mainRooms = new List<Room>();
        public List<ElementId> usedFloortypeList = new List<ElementId>();

        /// <summary>
        /// Candidate lists behind the selection properties. Each one needs at least one entry
        /// before its getter is read.
        /// </summary>
        public List<string> MarkParameters = new List<string>();
        public List<string> ImageParameters = new List<string>();
        public List<string> FilterParameters = new List<string>();
        /// <summary>
        /// Typed as IList so any list implementation can be assigned. The selection getters only
        /// need First and indexer access on it.
        /// </summary>
        public IList<LinCat> Linestyles = new List<LinCat>();
        public IList<DimType> DimStyles = new List<DimType>();


    }

}
