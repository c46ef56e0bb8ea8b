/*
 * Exposes five persisted options of the wall finish command as properties over
 * Zalvovik.Settings.Default. Getters read straight from the settings store, so a value changed
 * elsewhere shows up on the next read. Each setter writes its value and saves at once, so a change
 * survives the session.
 */
using System.Windows.Controls;

namespace wall_finish
{
    public class WallFinishUI
    {
        public int variant
        {
            get => Zalvovik.Settings.Default.wall_finish_variant;
            set
            {
                // Save runs on every assignment, even when the value is unchanged, so binding to a
                // control that updates often writes the settings file each time.
                Zalvovik.Settings.Default.wall_finish_variant = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public decimal smeshenie
        {
            get => Zalvovik.Settings.Default.wall_finish_smeshenie;
            set
            {
                Zalvovik.Settings.Default.wall_finish_smeshenie = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public decimal wallWidth
        {
            get => Zalvovik.Settings.Default.wall_finish_wall_width;
            set
            {
                Zalvovik.Settings.Default.wall_finish_wall_width = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public decimal wallHeight
        {
            get => Zalvovik.Settings.Default.wall_finish_wall_height;
            set
            {
                Zalvovik.Settings.Default.wall_finish_wall_height = value;
                Zalvovik.Settings.Default.Save();
            }
        }

        public bool createSchedule
        {
            get => Zalvovik.Settings.Default.wall_finish_create_schedule;
            set
            {
                Zalvovik.Settings.Default.wall_finish_create_schedule = value;
                Zalvovik.Settings.Default.Save();
            }
        }
    }
}
