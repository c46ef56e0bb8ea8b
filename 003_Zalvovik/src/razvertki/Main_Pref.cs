/*
 * Holds the options and shared data for one room run. Each name, number and flag property reads
 * and writes Zalvovik.Settings.Default directly, and every setter saves straight away, so these
 * values carry over between sessions. ElementIds, list indices and RoomInformation live only in
 * memory, so a new instance starts without them. The public lists hold choices for pick lists, the
 * room's boundary segments, and the ids of placed plan marks. MarksActions and MainAction both
 * read and change these lists.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;

namespace razvertki
{
    public class Main_Pref
    {
        public Room room { get; set; }
        private ElementId _titleId;
        private ElementId _viewportId;
        private ElementId _textTypeId;
        private ElementId _viewFamilyTypeId;
        private int _viewDetailNum;
        private int _displayStyleNum;
        private ElementId _existingSheetId;
        private string _roomInformation;

        /// <summary>
        /// There is no cached copy: the getter returns the current settings value, and the setter
        /// saves every time. Setting five properties therefore saves five times.
        /// </summary>
        public string TitleName { get { return Zalvovik.Settings.Default.iec_title_block; } set { Zalvovik.Settings.Default.iec_title_block = value; Zalvovik.Settings.Default.Save(); } }      
        /// <summary>
        /// Only the title block name is persisted. This id starts null and must be set before
        /// ViewSheet.Create uses it for a new sheet.
        /// </summary>
        public ElementId TitleId { get => _titleId; set => _titleId = value; }
        public string ViewportName { get { return Zalvovik.Settings.Default.iec_viewport_type; } set { Zalvovik.Settings.Default.iec_viewport_type = value; Zalvovik.Settings.Default.Save(); } }
        public ElementId ViewportId { get => _viewportId; set => _viewportId = value; }
        public string TextTypeName { get { return Zalvovik.Settings.Default.iec_text_marks; } set { Zalvovik.Settings.Default.iec_text_marks = value; Zalvovik.Settings.Default.Save(); } }
        public ElementId TextTypeId { get => _textTypeId; set => _textTypeId = value; }
        public string ViewFamilyTypeName { get { return Zalvovik.Settings.Default.iec_view_family_type; } set { Zalvovik.Settings.Default.iec_view_family_type = value; Zalvovik.Settings.Default.Save(); } }
        public ElementId ViewFamilyTypeId { get => _viewFamilyTypeId; set => _viewFamilyTypeId = value; }
        public string ViewDetailName { get { return Zalvovik.Settings.Default.iec_detail_level; } set { Zalvovik.Settings.Default.iec_detail_level = value; Zalvovik.Settings.Default.Save(); } }
        /// <summary>
        /// ViewDetailNum and DisplayStyleNum are indices into viewdetails and displayStyles. An
        /// out-of-range value makes ApplyViewSettings skip the rest of its settings.
        /// </summary>
        public int ViewDetailNum { get => _viewDetailNum; set => _viewDetailNum = value; }
        public string DisplayStyleName { get { return Zalvovik.Settings.Default.iec_visual_style; } set { Zalvovik.Settings.Default.iec_visual_style = value; Zalvovik.Settings.Default.Save(); } }
        public int DisplayStyleNum { get => _displayStyleNum; set => _displayStyleNum = value; }
        public string ExistinfSheetName { get { return Zalvovik.Settings.Default.iec_existing_scheet; } set { Zalvovik.Settings.Default.iec_existing_scheet = value; Zalvovik.Settings.Default.Save(); } }
        public ElementId ExistingSheetId { get => _existingSheetId; set => _existingSheetId = value; }
        /// <summary>
        /// Scale is set on each section and also divides model lengths to give sheet distances. For
        /// example, 10 ft / 50 = 0.2 ft.
        /// </summary>
        public int Scale { get {return Zalvovik.Settings.Default.iec_scale; } set { Zalvovik.Settings.Default.iec_scale = value; Zalvovik.Settings.Default.Save(); } }
        /// <summary>
        /// These values are in millimetres. RoomPadding is the depth of the section box on each
        /// side of the wall. LeftPadding is the sheet margin before the first viewport, and
        /// MarksPadding is the gap between a view and its label.
        /// </summary>
        public int RoomPadding { get { return Zalvovik.Settings.Default.iec_room_padding; } set { Zalvovik.Settings.Default.iec_room_padding = value; Zalvovik.Settings.Default.Save(); } }
        public int LeftPadding { get { return Zalvovik.Settings.Default.iec_left_padding; } set { Zalvovik.Settings.Default.iec_left_padding = value; Zalvovik.Settings.Default.Save(); } }
        public int MarksPadding { get { return Zalvovik.Settings.Default.iec_marks_padding; } set { Zalvovik.Settings.Default.iec_marks_padding = value; Zalvovik.Settings.Default.Save(); } }
        public int Tolerance { get { return Zalvovik.Settings.Default.iec_tolerance; } set { Zalvovik.Settings.Default.iec_tolerance = value; Zalvovik.Settings.Default.Save(); } }
        /// <summary>
        /// NizPomeshenia is added at the bottom of each section box and VerhPomeschenia at the top,
        /// both in millimetres.
        /// </summary>
        public int NizPomeshenia { get { return Zalvovik.Settings.Default.iec_niz_pomeshenia; } set { Zalvovik.Settings.Default.iec_niz_pomeshenia = value; Zalvovik.Settings.Default.Save(); } }
        public int VerhPomeschenia { get { return Zalvovik.Settings.Default.iec_verh_pomeshenia; } set { Zalvovik.Settings.Default.iec_verh_pomeshenia = value; Zalvovik.Settings.Default.Save(); } }

        public string RoomInformation { get => _roomInformation; set => _roomInformation = value; }
        /// <summary>
        /// When true, a sheet is created from TitleId. When false, ExistingSheetId is used, and the
        /// sign of the vertical centre is flipped.
        /// </summary>
        public bool UseNewSheet { get { return Zalvovik.Settings.Default.iec_new_sheet; } set { Zalvovik.Settings.Default.iec_new_sheet = value; Zalvovik.Settings.Default.Save(); } }
        /// <summary>
        /// Prefix comes before the wall number in both the plan marks and the sheet labels.
        /// </summary>
        public string Prefix { get { return Zalvovik.Settings.Default.iec_prefix; } set { Zalvovik.Settings.Default.iec_prefix = value; Zalvovik.Settings.Default.Save(); } }
        public IList<MainClasses.TitleProp> titles = new List<MainClasses.TitleProp>() ;
        public IList<MainClasses.TitleProp> viewports = new List<MainClasses.TitleProp>();
        public IList<MainClasses.TitleProp> texttypes = new List<MainClasses.TitleProp>();
        public IList<MainClasses.DetailProp> viewdetails = new List<MainClasses.DetailProp>();
        public IList<MainClasses.DisplayStyleProp> displayStyles = new List<MainClasses.DisplayStyleProp>();
        public IList<MainClasses.TitleProp> sheets_in_project = new List<MainClasses.TitleProp>();
        public IList<MainClasses.TitleProp> viewfamilytypes = new List<MainClasses.TitleProp>();
        /// <summary>
        /// Shared between the action classes. MarksActions changes count in place, and MainAction
        /// sorts by count, so rotating the marks also reorders the sections.
        /// </summary>
        public List<MainClasses.granitzy> granitzy_list = new List<MainClasses.granitzy>();
        /// <summary>
        /// Ids of the text notes that MarksActions placed. This list is how those notes are found
        /// for deletion, and it is cleared after each delete.
        /// </summary>
        public List<ElementId> del = new List<ElementId>();
    }
}
