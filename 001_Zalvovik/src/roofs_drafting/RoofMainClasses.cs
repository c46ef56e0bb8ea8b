/*
 * Holds the options and working lists for one roof drafting run. These are candidate lists for the
 * mark and image parameters, line styles and dimension types, the roof type ids MainAction reads
 * as RoofType elements, and state shared by MainAction and PurgeUnblockedViews, such as locked
 * view names and the progress counter. Selected values resolve from stored settings. The style
 * selections fall back to the first candidate when no stored name matches.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using roofs_drafting;
using System.Collections.Generic;
using System.Linq;
using static roofs_drafting.Roof_Clases;

namespace roofs_drafting
{
    /// <summary>
    /// Options for a run. Most are stored in Zalvovik.Settings.Default, and every setter saves at
    /// once.
    /// </summary>
    public class RoofMainClasses
    {
        public int RoofsNumber { get; set; }

        /// <summary>
        /// Names of locked drafting views, added by PurgeUnblockedViews. MainAction skips drawing
        /// any roof type whose name is listed and reuses that view.
        /// </summary>
        public List<string> blockedFloors = new List<string>();

        public List<Room> mainRooms = new List<Room>();
        /// <summary>
        /// список id типов материалов кровли
        /// </summary>
        public List<ElementId> usedRooftypeList = new List<ElementId>();

        public List<string> MarkParameters = new List<string>();

        public List<string> ImageParameters = new List<string>();

        public IList<LinCat> Linestyles = new List<LinCat>();

        /// <summary>
        /// Name of the roof type parameter that MainAction writes the mark into and
        /// Roof_CreateSchedule groups by. The first candidate is used only if reading the setting
        /// throws; with an empty list the getter then throws.
        /// </summary>
        public string selectedMarkParameter
        {
            get
            {
                try
                {
                    return Zalvovik.Settings.Default.roof_TypeMark;
                }
                catch
                {
                    return MarkParameters[0];
                }
            }
            set
            {
                Zalvovik.Settings.Default.roof_TypeMark = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Name of the type parameter that receives the exported image's ImageType id.
        /// </summary>
        public string selectedImageParameter
        {
            get
            {
                try
                {
                    return Zalvovik.Settings.Default.roof_TypeImage;
                }
                catch
                {
                    return ImageParameters[0];
                }
            }
            set
            {
                Zalvovik.Settings.Default.roof_TypeImage = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public LinCat SelectedLinestyle
        {
            get
            {
                LinCat s;
                try
                {
                    // First throws when no style has the stored name, so a missing or renamed
                    // style falls back to the first in the list.
                    s = Linestyles.First(x => x.Name == Zalvovik.Settings.Default.roof_Linest);
                }
                catch
                {
                    s = Linestyles[0];
                }
                return s;
            }
            set
            {
                Zalvovik.Settings.Default.roof_Linest = value.Name;
                Zalvovik.Settings.Default.Save();
            }
        }

        public IList<DimType> DimStyles = new List<DimType>();

        /// <summary>
        /// Uses the same lookup and fallback as SelectedLinestyle. MainAction dimensions every
        /// layer with its DType.
        /// </summary>
        public DimType SelectedDimstyle
        {
            get
            {
                DimType s;
                try
                {
                    s = DimStyles.First(x => x.Name == Zalvovik.Settings.Default.roof_DimStyle);
                }
                catch
                {
                    s = DimStyles[0];
                }
                return s;
            }
            set
            {
                Zalvovik.Settings.Default.roof_DimStyle = value.Name;
                Zalvovik.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Pixel size of the exported image, passed to ImageExportOptions.PixelSize.
        /// </summary>
        public int ImageSize
        {
            get
            {
                return Zalvovik.Settings.Default.roof_ImageSize;
            }
            set
            {
                Zalvovik.Settings.Default.roof_ImageSize = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Scale set on each new drafting view.
        /// </summary>
        public int Scale
        {
            get
            {
                return Zalvovik.Settings.Default.roof_Scale;
            }
            set
            {
                Zalvovik.Settings.Default.roof_Scale = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Joined with the running number to form the mark when SortRoofs is on.
        /// </summary>
        public string Prefix
        {
            get
            {
                return Zalvovik.Settings.Default.roof_Prefix;
            }
            set
            {
                Zalvovik.Settings.Default.roof_Prefix = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public bool SortRoofs
        {
            get
            {
                return Zalvovik.Settings.Default.roof_SortRoofs;
            }
            set
            {
                Zalvovik.Settings.Default.roof_SortRoofs = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Chooses the layer naming in GetSostavKrovli: 0 for material names, 1 for the material's
        /// DOOR_NUMBER parameter.
        /// </summary>
        public int RoofNameSourse
        {
            get
            {
                return Zalvovik.Settings.Default.roof_RoofNameSourse;
            }
            set
            {
                Zalvovik.Settings.Default.roof_RoofNameSourse = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public bool CreateSchedule
        {
            get
            {
                return Zalvovik.Settings.Default.roof_CreateSchedule;
            }
            set
            {
                Zalvovik.Settings.Default.roof_CreateSchedule = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Incremented once per processed roof type and shown as progress. MainAction does not
        /// reset it.
        /// </summary>
        public int prBarCounter { get; set; }

        /// <summary>
        /// When set, a material name keeps only the text after its last underscore.
        /// </summary>
        public bool DeletePrefix
        {
            get
            {
                return Zalvovik.Settings.Default.roof_DeletePrefix;
            }
            set
            {
                Zalvovik.Settings.Default.roof_DeletePrefix = value;
                Zalvovik.Settings.Default.Save();
            }
        }
    }
}
