/*
 * Revit command that, after the Entitl.Command check, collects placed rooms of the configured
 * phase into static shared state and opens the Assign window. AssignClasses.mainTableClass holds
 * the document, that room list, the chosen room parameter and a finish table. The finish table is
 * a list of rows kept as XML in application settings. AssignUIClasses exposes the window's
 * options, each backed by one setting. Every setter of the settings-backed properties writes the
 * setting and saves at once.
 */
#region Namespaces

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using System.Windows.Forms;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.ExtensibleStorage;
using System.Xml.Serialization;
using Zalvovik.Core;
using Settings = Zalvovik.Settings;
using Application = Autodesk.Revit.ApplicationServices.Application;


#endregion

namespace assign
{
    [TransactionAttribute(TransactionMode.Manual)]
    public class Assign : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIApplication uiApp = commandData.Application;
            UIDocument uiDoc = uiApp.ActiveUIDocument;
            Application app = uiApp.Application;
            Document doc = uiDoc.Document;
            // The document is stored before anything else because the SelectedParameter getter
            // reads it.
            AssignClasses.mainTableClass.Document = doc;

            var entitlement = new Entitl.Command();
            if (entitlement.Execute(commandData, ref message, elements) != Result.Succeeded)
                return Result.Failed;


            // Rooms is static and outlives a single run, so it is cleared before refilling.
            AssignClasses.mainTableClass.Rooms.Clear();
            foreach (Room el in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms))
            {
                var ab = (el as SpatialElement);
                if (ab == null) continue;
                if(ab.Location == null) continue;
                if(ab.Area.Equals(0)) continue;
                // Only rooms with a location, nonzero area and a phase whose display string equals
                // the phasename setting are kept.
                if (el.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Settings.Default.phasename) continue;
                AssignClasses.mainTableClass.Rooms.Add(el);
            }
            if (!(from Element element in AssignClasses.mainTableClass.Rooms select element).Any())
            { TaskDialog.Show("Предупреждение!", "Не удалось найти ни одного помещения фазы, которая указана в настройках. \nРабота прекращена."); return Result.Failed; }

            // The view model receives only commandData and gets the room list and document through
            // the static mainTableClass.
            AssignWindow wnd = new AssignWindow(new AssignViewModel(commandData), Core.RevitWindowHandleHelper.GetMainWindowHandle(uiApp));
            wnd.ShowDialog();
            return Result.Succeeded;
        }


    }
    public class AssignClasses
    {
        /// <summary>
        /// One finish table row: a room pattern and four finish strings. Every setter raises
        /// PropertyChanged for bound UI, and the public setters let XmlSerializer read and write
        /// rows.
        /// </summary>
        public class Otdelka_pat : System.ComponentModel.INotifyPropertyChanged
        {
            private string _roomPattern;
            private string _floorFinish;
            private string _wallFinish;
            private string _ceilingFinish;
            private string _plintusFinish;

            public string RoomPattern { get => _roomPattern; set { _roomPattern = value; OnPropertyChanged("RoomPattern"); } }
            public string FloorFinish { get => _floorFinish; set { _floorFinish = value; OnPropertyChanged("FloorFinish"); } }
            public string WallFinish { get => _wallFinish; set { _wallFinish = value; OnPropertyChanged("WallFinish"); } }
            public string CeilingFinish { get => _ceilingFinish; set { _ceilingFinish = value; OnPropertyChanged("CeilingFinish"); } }
            public string PlintusFinish { get => _plintusFinish; set { _plintusFinish = value; OnPropertyChanged("PlintusFinish"); } }

            /// <summary>
            /// Callers here pass the property name explicitly; CallerMemberName supplies it only
            /// when the argument is omitted.
            /// </summary>
            public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = "")
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(prop));
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        }
        /// <summary>
        /// Static shared state lives for the whole Revit session, between the command and the
        /// Assign window.
        /// </summary>
        public static class mainTableClass
        {
            public static Document Document { get; set; }
            /// <summary>
            /// Список помещений для модификации. По умолчанию собираются все помещения проекта.
            /// </summary>
            public static List<Room> Rooms = new List<Room>();
            /// <summary>
            /// Параметр помещения, для которого заполнены значения. По умолчанию собирается "Имя".
            /// </summary>
            public static string SelectedParameter
            {
                // When the setting is blank, this returns the name of the ROOM_NAME parameter of
                // the first room in Document. It returns an empty string when there is no
                // document, no room or no such parameter. Otherwise it returns the stored setting.
                get
                {
                    if (string.IsNullOrWhiteSpace(Settings.Default.assignParameter))
                    {
                        Element el = Document == null ? null :
                        new FilteredElementCollector(Document).
                        OfCategory(BuiltInCategory.OST_Rooms).
                        FirstElement();

                        return el?.get_Parameter(BuiltInParameter.ROOM_NAME)?.Definition?.Name ?? string.Empty;
                    }
                    else
                    {
                        return Settings.Default.assignParameter;
                    }
                }
                set
                {
                    // Setting the value persists it immediately. Writing a blank value makes the
                    // getter fall back to the room name parameter again.
                    Settings.Default.assignParameter = value;
                    Settings.Default.Save();
                }
            }
            /// <summary>
            /// Each get deserializes a new list from the settings string. Edits to a returned list
            /// persist only when the list is assigned back through the setter.
            /// </summary>
            public static List<Otdelka_pat> mainList
            {
                get
                {
                    List<Otdelka_pat> ReturnList = new List<Otdelka_pat>();
                    if (Settings.Default.otdelka_data_xml != "")
                    {
                        var serializer = new XmlSerializer(typeof(List<Otdelka_pat>));
                        using (TextReader reader = new StringReader(Settings.Default.otdelka_data_xml))
                        {
                            ReturnList = (List<Otdelka_pat>)serializer.Deserialize(reader);
                        }
                    }
                    else
                    {
                        // An empty settings string yields a one-row default table instead of an
                        // empty list.
                        ReturnList.Add(new
                                AssignClasses.Otdelka_pat()
                        {
                            RoomPattern = "Помещение",
                            CeilingFinish = "Некая отделка",
                            FloorFinish = "Некая отделка",
                            WallFinish = "Некая отделка",
                            PlintusFinish = "Некая отделка"
                        });


                    }
                    return ReturnList;

                }
                set
                {
                    // The setter serializes the whole list to XML, replaces the stored string and
                    // saves.
                    var serializer = new XmlSerializer(typeof(List<Otdelka_pat>));
                    var stringBuilder = new StringWriter();
                    serializer.Serialize(stringBuilder, value);
                    Settings.Default.otdelka_data_xml = stringBuilder.ToString();
                    Settings.Default.Save();
                }
            }
        }
    }
    /// <summary>
    /// Each option maps one-to-one to a settings entry, so values persist across sessions the
    /// moment they are assigned.
    /// </summary>
    public static class AssignUIClasses
    {
        /// <summary>
        /// Выделять стены в редакторе помещения. По умолчанию стены выделяются. 
        /// </summary>
        public static bool setWalls
        {
            get
            {
                return Settings.Default.assign_wall;
            }
            set
            {
                Settings.Default.assign_wall = value;
                Settings.Default.Save();
            }
        }
        /// <summary>
        /// Выделять перекрытия в редакторе помещения. По умолчанию перекрытия выделяются.
        /// </summary>
        public static bool setFloors
        {
            get
            {
                return Settings.Default.assign_floor;
            }
            set
            {
                Settings.Default.assign_floor = value;
                Settings.Default.Save();
            }
        }
        /// <summary>
        /// Выделять потолки в редакторе помещения. По умолчанию потолки выделяются.
        /// </summary>
        public static bool setCeilings
        {
            get
            {
                return Settings.Default.assign_ceiling;
            }
            set
            {
                Settings.Default.assign_ceiling = value;
                Settings.Default.Save();
            }
        }
        /// <summary>
        /// Выделять и уведомлять, если в проекте отсутствует основания. По умолчанию основания выделяются.
        /// </summary>
        public static bool setPlintus
        {
            get
            {
                return Settings.Default.assign_base;
            }
            set
            {
                Settings.Default.assign_base = value;
                Settings.Default.Save();
            }
        }
        /// <summary>
        /// Создавать спецификацию.
        /// </summary>
        public static bool CreateSchedule
        {
            get
            {
                return Settings.Default.assign_CreateSchedule;
            }
            set
            {
                Settings.Default.assign_CreateSchedule = value;
                Settings.Default.Save();
            }
        }
        /// <summary>
        /// Only the exact text "Fuzzy" gives Fuzzy; any other stored value, including an empty one,
        /// reads as Certain. The setter stores one of those two strings.
        /// </summary>
        public static AssignType assignType
        {
            get
            {
                if (Settings.Default.assignType == "Fuzzy")
                    return AssignType.Fuzzy;
                else
                    return AssignType.Certain;
            }
            set
            {
                if (value == AssignType.Fuzzy)
                {
                    Settings.Default.assignType = "Fuzzy";
                    Settings.Default.Save();
                }
                else
                {
                    Settings.Default.assignType = "Certain";
                    Settings.Default.Save();
                }
            }
        }
    }
    public enum AssignType
    {
        Certain,
        Fuzzy
    }



}
