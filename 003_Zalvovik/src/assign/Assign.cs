/*
 * Gathers the rooms of the configured phase into a static list and opens the finish-assignment
 * window, keeping the data that window works with in settings-backed static properties. The
 * command stores the active document on mainTableClass, runs the licence check and then refills
 * Rooms; the window opens only when at least one room qualifies. The table of room-name patterns
 * with their floor, wall, ceiling and skirting finishes is kept as one XML string in the
 * application settings, and every flag property saves the settings on each change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Entitl;
using Zalvovik.Core;

namespace assign
{
    [Autodesk.Revit.Attributes.Transaction(Autodesk.Revit.Attributes.TransactionMode.Manual)]
    public class Assign : IExternalCommand
    {
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            UIApplication app = commandData.Application;
            UIDocument uidoc = app.ActiveUIDocument;
            Autodesk.Revit.ApplicationServices.Application a = app.Application;
            Document doc = uidoc.Document;

            // Set before the licence check and before the window opens, because SelectedParameter
            // reads this static document when no parameter is configured.
            AssignClasses.mainTableClass.Document = doc;


            #region Проверка лицензии
            Entitl.Command license = new Entitl.Command();
            Result res = license.Execute(commandData, ref message, elements);
            if (res != Result.Succeeded) return Result.Failed;
            #endregion

            // собираем необходимые помещениия
            AssignClasses.mainTableClass.Rooms.Clear();

            // Rooms is static and outlives the command, so it is cleared just above; without that,
            // rooms from an earlier run or another document would remain in it.
            foreach (Room x in new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Rooms))
            {

                #region Проверки - актуальная фаза, существующие замкнутые контура, ненулевая площадь



                // на всякий случай
                if (x == null) continue;

                // если нет замкнутого контура
                if (x.Location == null) continue;

                // если площадь = 0, то помещение неразмещенное!!! 
                if (x.Area.Equals(0)) continue;

                // проверка на актуальный типоразмер и обрабатываемую фазу
                if (x.get_Parameter(BuiltInParameter.ROOM_PHASE).AsValueString() != Zalvovik.Settings.Default.phasename) continue;

                #endregion

                // A room gets here only if it is non-null, has a location, has non-zero area, and
                // its phase parameter's display text equals the configured phase name exactly.
                AssignClasses.mainTableClass.Rooms.Add(x);
            }

            // если не осталось помещений к работе, то выдать предупреждение
            if (!AssignClasses.mainTableClass.Rooms.Any())
            {
                TaskDialog.Show("Предупреждение!", "Не удалось найти ни одного помещения фазы, которая указана в настройках. \nРабота прекращена.");

                // Returns Failed, not Cancelled, so finding no room of the configured phase is
                // reported to Revit as a failure.
                return Result.Failed; // выйти из программы
            }



            // The view model gets the command data, and the window is given the Revit main window
            // handle.
            AssignWindow window = new AssignWindow(new AssignViewModel(commandData), Core.RevitWindowHandleHelper.GetMainWindowHandle(app));
            // Modal: the command waits here until the window closes and then reports Succeeded
            // regardless of what the user did.
            window.ShowDialog();



            return Result.Succeeded;
        }
    }

    public class AssignClasses
    {
    
        /// <summary>
        /// One row of the assignment table, a room-name pattern with four finish texts. Every
        /// setter raises PropertyChanged with its own name, even when the new value equals the old
        /// one. The public parameterless constructor and read-write properties are what
        /// XmlSerializer needs to round-trip these rows in mainList.
        /// </summary>
        public class Otdelka_pat : INotifyPropertyChanged
        {

            private string _roomPattern;
            private string _floorFinish;
            private string _wallFinish;
            private string _ceilingFinish;
            private string _plintusFinish;
            public string RoomPattern   // шаблон имени помещения
            {
                get => _roomPattern;
                set
                {
                    _roomPattern = value;
                    OnPropertyChanged("RoomPattern");
                }
            }
            public string FloorFinish  // отделка пола
            {
                get => _floorFinish;
                set
                {
                    _floorFinish = value;
                    OnPropertyChanged("FloorFinish");
                }
            }
            public string WallFinish // отделка стен
            {
                get => _wallFinish;
                set
                {
                    _wallFinish = value;
                    OnPropertyChanged("WallFinish");
                }
            }
            public string CeilingFinish // отделка потолка
            {
                get => _ceilingFinish;
                set
                {
                    _ceilingFinish = value;
                    OnPropertyChanged("CeilingFinish");
                }
            }
            public string PlintusFinish // отделка плинтусов
            {
                get => _plintusFinish;
                set
                {
                    _plintusFinish = value;
                    OnPropertyChanged("PlintusFinish");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string prop = "")
                 => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        }

    
        /// <summary>
        /// Static holder for the document, the selected parameter name, the finish table and the
        /// filtered rooms; its values persist between command runs until overwritten.
        /// </summary>
        public static class mainTableClass
        {
            public static Document Document { get; set; }

            /// <summary>
            /// Параметр для отображения и изменения в окне.
            /// </summary>
            public static string SelectedParameter
            {
                get
                {
                    // With no parameter configured, the name falls back to the definition name of
                    // the room-name parameter on the first room obtained from Document.
                    if (string.IsNullOrWhiteSpace(Zalvovik.Settings.Default.assignParameter))
                    {
                        var firstRoom = Document?.GetCollection(BuiltInCategory.OST_Rooms).FirstElement();
                        // The null-conditional chain yields an empty string instead of throwing
                        // when Document is null, no room is found, or the parameter or its
                        // definition is missing.
                        return firstRoom?.get_Parameter(BuiltInParameter.ROOM_NAME)?.Definition?.Name ?? string.Empty;
                    }
                    else
                    {
                        return Zalvovik.Settings.Default.assignParameter;
                    }
                }
                set
                {
                    Zalvovik.Settings.Default.assignParameter = value;
                    // Each assignment saves the settings at once, so the choice carries over to
                    // the next session.
                    Zalvovik.Settings.Default.Save();
                }

            }


            ///<summary>
            ///Итоговая RevitElementsTable
            ///</summary>

            public static List<Otdelka_pat> mainList
            {
                // Every read deserializes a new list from the stored XML, so changing the returned
                // list or its rows persists nothing; the whole list must be assigned back through
                // the setter.
                get
                {
                    var list = new List<Otdelka_pat>();
                    // устанавливаем значения в списки из настроек
                    if (Zalvovik.Settings.Default.otdelka_data_xml != "")
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(List<Otdelka_pat>));
                        using (TextReader reader = new StringReader(Zalvovik.Settings.Default.otdelka_data_xml))
                        {
                            list = (List<Otdelka_pat>)serializer.Deserialize(reader);
                        }
                    }
                    else
                    {

                        // With no stored XML the table starts with a single placeholder row whose
                        // pattern is "Помещение".
                        list.Add(new Otdelka_pat()
                        {
                            RoomPattern = "Помещение",
                            CeilingFinish = "Некая отделка",
                            FloorFinish = "Некая отделка",
                            WallFinish = "Некая отделка",
                            PlintusFinish = "Некая отделка",
                        });
                    }

                    return list;
                }
                set
                {
                    // Сериализация
                    XmlSerializer serializer = new XmlSerializer(typeof(List<Otdelka_pat>));

                    StringWriter writer = new StringWriter();

                    // The whole list becomes one XML string that replaces the stored one, so rows
                    // left out of value are gone after the save.
                    serializer.Serialize(writer, value);

                    Zalvovik.Settings.Default.otdelka_data_xml = writer.ToString();
                    Zalvovik.Settings.Default.Save();
                }

            }

            ///<summary>
            ///Выбранные Rooms
            ///</summary>
            public static List<Room> Rooms = new List<Room>();

        }

    }
    
    /// <summary>
    /// Зона видимости от XAML макета, GUI
    /// </summary>
    public static class AssignUIClasses
    {
    
        /// <summary>
        /// Отдать/получить настройки выставленных чекбоксов на стенах
        /// </summary>
        public static bool setWalls { get { return Zalvovik.Settings.Default.assign_wall; } set { Zalvovik.Settings.Default.assign_wall = value; Zalvovik.Settings.Default.Save(); } }
        /// <summary>
        /// Отдать/получить настройки выставленных чекбоксов на полах
        /// </summary>
        public static bool setFloors { get { return Zalvovik.Settings.Default.assign_floor; } set { Zalvovik.Settings.Default.assign_floor = value; Zalvovik.Settings.Default.Save(); } }
        /// <summary>
        /// Отдать/получить настройки выставленных чекбоксов на потолках
        /// </summary>
        public static bool setCeilings { get { return Zalvovik.Settings.Default.assign_ceiling; } set { Zalvovik.Settings.Default.assign_ceiling = value; Zalvovik.Settings.Default.Save(); } }
        /// <summary>
        /// Отдать/получить настройки выставленных чекбоксов на плинтусах
        /// </summary>
        public static bool setPlintus { get { return Zalvovik.Settings.Default.assign_base; } set { Zalvovik.Settings.Default.assign_base = value; Zalvovik.Settings.Default.Save(); } }

        /// <summary>
        /// Точная фразовая обработка или же нечеткая
        /// </summary>
        public static AssignType assignType
        {
            get
            {
                // Only the exact stored text "Fuzzy" selects Fuzzy; an empty, differently cased or
                // any other value gives Certain.
                if (Zalvovik.Settings.Default.assignType == "Fuzzy") return AssignType.Fuzzy; else return AssignType.Certain;
            }
            set
            {
                // Writes only "Fuzzy" or "Certain", so the getter always reads back the value that
                // was set.
                if (value == AssignType.Fuzzy) { Zalvovik.Settings.Default.assignType = "Fuzzy"; Zalvovik.Settings.Default.Save(); } else { Zalvovik.Settings.Default.assignType = "Certain"; Zalvovik.Settings.Default.Save(); }
            }
        }

        /// <summary>
        /// Создавать ведомость?
        /// </summary>
        public static bool CreateSchedule { get { return Zalvovik.Settings.Default.assign_CreateSchedule; } set { Zalvovik.Settings.Default.assign_CreateSchedule = value; Zalvovik.Settings.Default.Save(); } }




    }
}
