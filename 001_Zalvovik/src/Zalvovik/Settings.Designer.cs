namespace Zalvovik {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.6.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool tnMode {
            get {
                return ((bool)(this["tnMode"]));
            }
            set {
                this["tnMode"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int next_check {
            get {
                return ((int)(this["next_check"]));
            }
            set {
                this["next_check"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("no")]
        public string regstatus {
            get {
                return ((string)(this["regstatus"]));
            }
            set {
                this["regstatus"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int reg_user_id {
            get {
                return ((int)(this["reg_user_id"]));
            }
            set {
                this["reg_user_id"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string lasted_trial2 {
            get {
                return ((string)(this["lasted_trial2"]));
            }
            set {
                this["lasted_trial2"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string fop_copy_path8 {
            get {
                return ((string)(this["fop_copy_path8"]));
            }
            set {
                this["fop_copy_path8"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string families_folder {
            get {
                return ((string)(this["families_folder"]));
            }
            set {
                this["families_folder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Новая конструкция")]
        public string phasename {
            get {
                return ((string)(this["phasename"]));
            }
            set {
                this["phasename"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Отделка стен")]
        public string wall_finish {
            get {
                return ((string)(this["wall_finish"]));
            }
            set {
                this["wall_finish"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Отделка основания")]
        public string base_finish {
            get {
                return ((string)(this["base_finish"]));
            }
            set {
                this["base_finish"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Отделка потолка")]
        public string ceiling_finish {
            get {
                return ((string)(this["ceiling_finish"]));
            }
            set {
                this["ceiling_finish"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Отделка пола")]
        public string fl_finish {
            get {
                return ((string)(this["fl_finish"]));
            }
            set {
                this["fl_finish"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Категория пожарной опасности")]
        public string kat_pozh {
            get {
                return ((string)(this["kat_pozh"]));
            }
            set {
                this["kat_pozh"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("деревянный")]
        public string dvmat {
            get {
                return ((string)(this["dvmat"]));
            }
            set {
                this["dvmat"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Наличник МДФ")]
        public string dv_nalichnik {
            get {
                return ((string)(this["dv_nalichnik"]));
            }
            set {
                this["dv_nalichnik"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Добор МДФ")]
        public string dv_dobor {
            get {
                return ((string)(this["dv_dobor"]));
            }
            set {
                this["dv_dobor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Замок врезной")]
        public string dv_mechanism {
            get {
                return ((string)(this["dv_mechanism"]));
            }
            set {
                this["dv_mechanism"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Цилиндровый механизм")]
        public string dv_cilinder {
            get {
                return ((string)(this["dv_cilinder"]));
            }
            set {
                this["dv_cilinder"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Петли накладные")]
        public string dv_petli {
            get {
                return ((string)(this["dv_petli"]));
            }
            set {
                this["dv_petli"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("сануз|душ|ванн|туалет|уборн")]
        public string vlagost {
            get {
                return ((string)(this["vlagost"]));
            }
            set {
                this["vlagost"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string stekl {
            get {
                return ((string)(this["stekl"]));
            }
            set {
                this["stekl"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool calc_room_wall {
            get {
                return ((bool)(this["calc_room_wall"]));
            }
            set {
                this["calc_room_wall"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string dimension_Dimstyle {
            get {
                return ((string)(this["dimension_Dimstyle"]));
            }
            set {
                this["dimension_Dimstyle"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Th_Площадь отделки пола")]
        public string floor_area {
            get {
                return ((string)(this["floor_area"]));
            }
            set {
                this["floor_area"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool calc_fl_area {
            get {
                return ((bool)(this["calc_fl_area"]));
            }
            set {
                this["calc_fl_area"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2700")]
        public int ceilingHeight {
            get {
                return ((int)(this["ceilingHeight"]));
            }
            set {
                this["ceilingHeight"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int ceilingVariant {
            get {
                return ((int)(this["ceilingVariant"]));
            }
            set {
                this["ceilingVariant"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Fuzzy")]
        public string assignType {
            get {
                return ((string)(this["assignType"]));
            }
            set {
                this["assignType"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Имя")]
        public string assignParameter {
            get {
                return ((string)(this["assignParameter"]));
            }
            set {
                this["assignParameter"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string otdelka_data_xml {
            get {
                return ((string)(this["otdelka_data_xml"]));
            }
            set {
                this["otdelka_data_xml"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool assign_wall {
            get {
                return ((bool)(this["assign_wall"]));
            }
            set {
                this["assign_wall"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool assign_floor {
            get {
                return ((bool)(this["assign_floor"]));
            }
            set {
                this["assign_floor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool assign_ceiling {
            get {
                return ((bool)(this["assign_ceiling"]));
            }
            set {
                this["assign_ceiling"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool assign_base {
            get {
                return ((bool)(this["assign_base"]));
            }
            set {
                this["assign_base"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool assign_CreateSchedule {
            get {
                return ((bool)(this["assign_CreateSchedule"]));
            }
            set {
                this["assign_CreateSchedule"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string wall_finish_saved {
            get {
                return ((string)(this["wall_finish_saved"]));
            }
            set {
                this["wall_finish_saved"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public decimal wall_finish_wall_width {
            get {
                return ((decimal)(this["wall_finish_wall_width"]));
            }
            set {
                this["wall_finish_wall_width"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3000")]
        public decimal wall_finish_wall_height {
            get {
                return ((decimal)(this["wall_finish_wall_height"]));
            }
            set {
                this["wall_finish_wall_height"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public decimal wall_finish_smeshenie {
            get {
                return ((decimal)(this["wall_finish_smeshenie"]));
            }
            set {
                this["wall_finish_smeshenie"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public int wall_finish_variant {
            get {
                return ((int)(this["wall_finish_variant"]));
            }
            set {
                this["wall_finish_variant"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool wall_finish_create_schedule {
            get {
                return ((bool)(this["wall_finish_create_schedule"]));
            }
            set {
                this["wall_finish_create_schedule"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool wallisinroom_fillWallParameters {
            get {
                return ((bool)(this["wallisinroom_fillWallParameters"]));
            }
            set {
                this["wallisinroom_fillWallParameters"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool wallisinroom_fillRoomParameters {
            get {
                return ((bool)(this["wallisinroom_fillRoomParameters"]));
            }
            set {
                this["wallisinroom_fillRoomParameters"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool wallisinroom_createWallShedule {
            get {
                return ((bool)(this["wallisinroom_createWallShedule"]));
            }
            set {
                this["wallisinroom_createWallShedule"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool wallisinroom_createRoomSchedule {
            get {
                return ((bool)(this["wallisinroom_createRoomSchedule"]));
            }
            set {
                this["wallisinroom_createRoomSchedule"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ДП-")]
        public string proem_prefixDoors {
            get {
                return ((string)(this["proem_prefixDoors"]));
            }
            set {
                this["proem_prefixDoors"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("ОП-")]
        public string proem_prefixWindows {
            get {
                return ((string)(this["proem_prefixWindows"]));
            }
            set {
                this["proem_prefixWindows"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool proem_doorsAction {
            get {
                return ((bool)(this["proem_doorsAction"]));
            }
            set {
                this["proem_doorsAction"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool proem_windowsAction {
            get {
                return ((bool)(this["proem_windowsAction"]));
            }
            set {
                this["proem_windowsAction"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool proem_createScheduleDoor {
            get {
                return ((bool)(this["proem_createScheduleDoor"]));
            }
            set {
                this["proem_createScheduleDoor"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool proem_createScheduleWindows {
            get {
                return ((bool)(this["proem_createScheduleWindows"]));
            }
            set {
                this["proem_createScheduleWindows"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Маркировка типоразмера")]
        public string roof_TypeMark {
            get {
                return ((string)(this["roof_TypeMark"]));
            }
            set {
                this["roof_TypeMark"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Изображение типоразмера")]
        public string roof_TypeImage {
            get {
                return ((string)(this["roof_TypeImage"]));
            }
            set {
                this["roof_TypeImage"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("К-")]
        public string roof_Prefix {
            get {
                return ((string)(this["roof_Prefix"]));
            }
            set {
                this["roof_Prefix"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string roof_Linest {
            get {
                return ((string)(this["roof_Linest"]));
            }
            set {
                this["roof_Linest"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string roof_DimStyle {
            get {
                return ((string)(this["roof_DimStyle"]));
            }
            set {
                this["roof_DimStyle"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20")]
        public int roof_Scale {
            get {
                return ((int)(this["roof_Scale"]));
            }
            set {
                this["roof_Scale"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("512")]
        public int roof_ImageSize {
            get {
                return ((int)(this["roof_ImageSize"]));
            }
            set {
                this["roof_ImageSize"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int roof_RoofNameSourse {
            get {
                return ((int)(this["roof_RoofNameSourse"]));
            }
            set {
                this["roof_RoofNameSourse"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool roof_SortRoofs {
            get {
                return ((bool)(this["roof_SortRoofs"]));
            }
            set {
                this["roof_SortRoofs"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool roof_DeletePrefix {
            get {
                return ((bool)(this["roof_DeletePrefix"]));
            }
            set {
                this["roof_DeletePrefix"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool roof_CreateSchedule {
            get {
                return ((bool)(this["roof_CreateSchedule"]));
            }
            set {
                this["roof_CreateSchedule"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("П-")]
        public string draft_Prefix {
            get {
                return ((string)(this["draft_Prefix"]));
            }
            set {
                this["draft_Prefix"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Маркировка типоразмера")]
        public string draft_FltNum {
            get {
                return ((string)(this["draft_FltNum"]));
            }
            set {
                this["draft_FltNum"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Изображение типоразмера")]
        public string draft_FltImage {
            get {
                return ((string)(this["draft_FltImage"]));
            }
            set {
                this["draft_FltImage"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string draft_filter {
            get {
                return ((string)(this["draft_filter"]));
            }
            set {
                this["draft_filter"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string draft_Linest {
            get {
                return ((string)(this["draft_Linest"]));
            }
            set {
                this["draft_Linest"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string draft_DimStyle {
            get {
                return ((string)(this["draft_DimStyle"]));
            }
            set {
                this["draft_DimStyle"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("20")]
        public int draft_Scale {
            get {
                return ((int)(this["draft_Scale"]));
            }
            set {
                this["draft_Scale"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("512")]
        public int draft_ImageSize {
            get {
                return ((int)(this["draft_ImageSize"]));
            }
            set {
                this["draft_ImageSize"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int draft_FloorNameSourse {
            get {
                return ((int)(this["draft_FloorNameSourse"]));
            }
            set {
                this["draft_FloorNameSourse"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool draft_DeletePrefix {
            get {
                return ((bool)(this["draft_DeletePrefix"]));
            }
            set {
                this["draft_DeletePrefix"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool draft_SuppresDuplicateWarnings {
            get {
                return ((bool)(this["draft_SuppresDuplicateWarnings"]));
            }
            set {
                this["draft_SuppresDuplicateWarnings"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool draft_SortFloors {
            get {
                return ((bool)(this["draft_SortFloors"]));
            }
            set {
                this["draft_SortFloors"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool draft_RecheckAreas {
            get {
                return ((bool)(this["draft_RecheckAreas"]));
            }
            set {
                this["draft_RecheckAreas"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool draft_GetAllFloors {
            get {
                return ((bool)(this["draft_GetAllFloors"]));
            }
            set {
                this["draft_GetAllFloors"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool draft_FilterFloors {
            get {
                return ((bool)(this["draft_FilterFloors"]));
            }
            set {
                this["draft_FilterFloors"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool draft_CreateSchedule {
            get {
                return ((bool)(this["draft_CreateSchedule"]));
            }
            set {
                this["draft_CreateSchedule"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool draft_CreateDimensions {
            get {
                return ((bool)(this["draft_CreateDimensions"]));
            }
            set {
                this["draft_CreateDimensions"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool draft_CheckIsInRoom {
            get {
                return ((bool)(this["draft_CheckIsInRoom"]));
            }
            set {
                this["draft_CheckIsInRoom"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Развертка ")]
        public string iec_prefix {
            get {
                return ((string)(this["iec_prefix"]));
            }
            set {
                this["iec_prefix"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string iec_title_block {
            get {
                return ((string)(this["iec_title_block"]));
            }
            set {
                this["iec_title_block"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string iec_text_marks {
            get {
                return ((string)(this["iec_text_marks"]));
            }
            set {
                this["iec_text_marks"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string iec_existing_scheet {
            get {
                return ((string)(this["iec_existing_scheet"]));
            }
            set {
                this["iec_existing_scheet"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string iec_detail_level {
            get {
                return ((string)(this["iec_detail_level"]));
            }
            set {
                this["iec_detail_level"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string iec_view_family_type {
            get {
                return ((string)(this["iec_view_family_type"]));
            }
            set {
                this["iec_view_family_type"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string iec_viewport_type {
            get {
                return ((string)(this["iec_viewport_type"]));
            }
            set {
                this["iec_viewport_type"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string iec_visual_style {
            get {
                return ((string)(this["iec_visual_style"]));
            }
            set {
                this["iec_visual_style"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("50")]
        public int iec_scale {
            get {
                return ((int)(this["iec_scale"]));
            }
            set {
                this["iec_scale"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int iec_tolerance {
            get {
                return ((int)(this["iec_tolerance"]));
            }
            set {
                this["iec_tolerance"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("300")]
        public int iec_room_padding {
            get {
                return ((int)(this["iec_room_padding"]));
            }
            set {
                this["iec_room_padding"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int iec_marks_padding {
            get {
                return ((int)(this["iec_marks_padding"]));
            }
            set {
                this["iec_marks_padding"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("100")]
        public int iec_left_padding {
            get {
                return ((int)(this["iec_left_padding"]));
            }
            set {
                this["iec_left_padding"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int iec_niz_pomeshenia {
            get {
                return ((int)(this["iec_niz_pomeshenia"]));
            }
            set {
                this["iec_niz_pomeshenia"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int iec_verh_pomeshenia {
            get {
                return ((int)(this["iec_verh_pomeshenia"]));
            }
            set {
                this["iec_verh_pomeshenia"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool iec_new_sheet {
            get {
                return ((bool)(this["iec_new_sheet"]));
            }
            set {
                this["iec_new_sheet"] = value;
            }
        }
    }
}
