/*
 * Wraps four persisted settings flags that choose which wall and room stages run. Every setter
 * writes to Zalvovik.Settings.Default and calls Save at once, so the choices survive between
 * sessions.
 */
namespace WallsInRoom;

public class WallIsInRoom_MainClasses
{
    // класс со всеми переменными класса UI
    public class WallIsInRoomUI
    {
        /// <summary>
        /// There is no backing field: each getter reads the stored setting, so every instance sees
        /// the same value.
        /// </summary>
        public bool fillWallParameters
        {
            get => Zalvovik.Settings.Default.wallisinroom_fillWallParameters;
            set
            {
                Zalvovik.Settings.Default.wallisinroom_fillWallParameters = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public bool fillRoomParameters
        {
            get => Zalvovik.Settings.Default.wallisinroom_fillRoomParameters;
            set
            {
                Zalvovik.Settings.Default.wallisinroom_fillRoomParameters = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public bool createWallSchedule
        {
            get => Zalvovik.Settings.Default.wallisinroom_createWallShedule;
            set
            {
                Zalvovik.Settings.Default.wallisinroom_createWallShedule = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public bool createRoomSchedule
        {
            get => Zalvovik.Settings.Default.wallisinroom_createRoomSchedule;
            set
            {
                Zalvovik.Settings.Default.wallisinroom_createRoomSchedule = value;
                Zalvovik.Settings.Default.Save();
            }
        }
    }
}
