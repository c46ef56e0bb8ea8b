/*
 * Carries every option for one run over a room and is shared by MainAction and MarksActions.
 * Properties backed by Settings.Default persist across sessions, and each setter calls Save
 * immediately, so assigning several of them writes the settings file several times. ElementId,
 * index, room and list members live only in this object. The del list tracks the text notes placed
 * by MarksActions so they can be removed later.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Zalvovik;
using Autodesk.Revit.UI.Events;

namespace razvertki
{
    public class Main_Pref
    {
        /// <summary>
        /// The room's Name appears in transaction, sheet and section names, and its Level and
        /// offsets set the section heights.
        /// </summary>
        public Room room { get; set; }
        /// <summary>
        /// Only the name persists; TitleId holds the title block id that ViewSheet.Create receives.
        /// </summary>
        public string TitleName { get { return Settings.Default.iec_title_block; } set { Settings.Default.iec_title_block = value; Settings.Default.Save(); } }
        public IList<MainClasses.TitleProp> titles = new List<MainClasses.TitleProp>();
        public ElementId TitleId { get; set; }
        public string ViewportName { get { return Settings.Default.iec_viewport_type; } set { Settings.Default.iec_viewport_type = value; Settings.Default.Save(); } }
        public IList<MainClasses.TitleProp> viewports = new List<MainClasses.TitleProp>();
        public ElementId ViewportId { get; set; }
        public string TextTypeName { get { return Settings.Default.iec_text_marks; } set { Settings.Default.iec_text_marks = value; Settings.Default.Save(); } }
        public IList<MainClasses.TitleProp> texttypes = new List<MainClasses.TitleProp>();
        public ElementId TextTypeId { get; set; }
        public string ViewFamilyTypeName { get { return Settings.Default.iec_view_family_type; } set { Settings.Default.iec_view_family_type = value; Settings.Default.Save(); } }
        public ElementId ViewFamilyTypeId { get; set; }
        public string ViewDetailName { get { return Settings.Default.iec_detail_level; } set { Settings.Default.iec_detail_level = value; Settings.Default.Save(); } }
        /// <summary>
        /// This is an index into viewdetails, used by position in ApplyViewSettings and not matched
        /// against DetailProp.Num.
        /// </summary>
        public int ViewDetailNum { get; set; }
        public IList<MainClasses.DetailProp> viewdetails = new List<MainClasses.DetailProp>();
        public string DisplayStyleName { get { return Settings.Default.iec_visual_style; } set { Settings.Default.iec_visual_style = value; Settings.Default.Save(); } }
        /// <summary>
        /// This is an index into displayStyles, used by position in the same way as ViewDetailNum.
        /// </summary>
        public int DisplayStyleNum { get; set; }
        public IList<MainClasses.DisplayStyleProp> displayStyles = new List<MainClasses.DisplayStyleProp>();
        /// <summary>
        /// The name persists, while ExistingSheetId is what GetOrCreateSheet reads when UseNewSheet
        /// is false.
        /// </summary>
        public string ExistinfSheetName { get { return Settings.Default.iec_existing_scheet; } set { Settings.Default.iec_existing_scheet = value; Settings.Default.Save(); } }
        public IList<MainClasses.TitleProp> sheets_in_project = new List<MainClasses.TitleProp>();
        public ElementId ExistingSheetId { get; set; }
        /// <summary>
        /// Scale sets the section view scale and also divides model lengths to get viewport widths
        /// on the sheet.
        /// </summary>
        public int Scale { get { return Settings.Default.iec_scale; } set { Settings.Default.iec_scale = value; Settings.Default.Save(); } }
        /// <summary>
        /// RoomPadding, LeftPadding, MarksPadding, NizPomeshenia and VerhPomeschenia hold
        /// millimetres, which MainAction multiplies by FeetPerMillimeter.
        /// </summary>
        public int RoomPadding { get { return Settings.Default.iec_room_padding; } set { Settings.Default.iec_room_padding = value; Settings.Default.Save(); } }
        public int LeftPadding { get { return Settings.Default.iec_left_padding; } set { Settings.Default.iec_left_padding = value; Settings.Default.Save(); } }
        public int MarksPadding { get { return Settings.Default.iec_marks_padding; } set { Settings.Default.iec_marks_padding = value; Settings.Default.Save(); } }
        public int Tolerance { get { return Settings.Default.iec_tolerance; } set { Settings.Default.iec_tolerance = value; Settings.Default.Save(); } }
        public int NizPomeshenia { get { return Settings.Default.iec_niz_pomeshenia; } set { Settings.Default.iec_niz_pomeshenia = value; Settings.Default.Save(); } }
        public int VerhPomeschenia { get { return Settings.Default.iec_verh_pomeshenia; } set { Settings.Default.iec_verh_pomeshenia = value; Settings.Default.Save(); } }
        public string RoomInformation { get; set; }
        public IList<MainClasses.TitleProp> viewfamilytypes = new List<MainClasses.TitleProp>();
        /// <summary>
        /// The order and counts of this list matter: CreateSections sorts by count, and the
        /// MarksActions shift methods renumber counts in place.
        /// </summary>
        public List<MainClasses.granitzy> granitzy_list = new List<MainClasses.granitzy>();
        /// <summary>
        /// This flag chooses between creating a sheet from TitleId and reusing ExistingSheetId, and
        /// it also flips the sign of the vertical centre from GetSheetCenterY.
        /// </summary>
        public bool UseNewSheet { get { return Settings.Default.iec_new_sheet; } set { Settings.Default.iec_new_sheet = value; Settings.Default.Save(); } }
        public string Prefix { get { return Settings.Default.iec_prefix; } set { Settings.Default.iec_prefix = value; Settings.Default.Save(); } }
        /// <summary>
        /// Holds the ids of the text notes placed by MarksActions. DeletePlacedMarks deletes
        /// exactly these ids and then clears the list.
        /// </summary>
        public List<ElementId> del = new List<ElementId>();
    }
}
