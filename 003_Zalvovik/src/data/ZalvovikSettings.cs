/*
 * Exposes the add-in's persisted user settings to data binding through one shared instance, so
 * every view model that takes ZalvovikDataSettings sees the same values. Each property reads a
 * field of Zalvovik.Settings.Default and writes straight back to it, calling Save on every set
 * before raising PropertyChanged. The two folder properties fall back to the system temp folder
 * when the stored path does not exist. The other string properties and the one boolean return the
 * stored value unchanged.
 */
using Core.Mvvm;
using System.IO;

namespace data
{
    public static class ZalvovikSettings
    {
        /// <summary>
        /// Created once when ZalvovikSettings is first used; DataViewModel takes its Settings from
        /// this field.
        /// </summary>
        public static ZalvovikAppSettings ZalvovikDataSettings = new ZalvovikAppSettings();
    }

    /// <summary>
    /// Wraps Zalvovik.Settings.Default; each setter saves at once, so edits persist without a separate
    /// save on close, and then notifies bindings.
    /// </summary>
    public class ZalvovikAppSettings : ObservableObject
    {
        public string SHPFolderPath
        {
            get
            {
                // Directory.Exists is false for null, blank or deleted paths. The getter then
                // returns the temp path while the stored value stays as it was until a setter
                // runs.
                return Directory.Exists(Zalvovik.Settings.Default.fop_copy_path8)
                    ? Zalvovik.Settings.Default.fop_copy_path8
                    : Path.GetTempPath();
            }
            set
            {
                // The setter stores any value, including a folder that does not exist; only the
                // getter checks existence.
                Zalvovik.Settings.Default.fop_copy_path8 = value;
                // Save writes all user settings each time, so a burst of edits means one save per
                // change.
                Zalvovik.Settings.Default.Save();
                // Raised after Save, so a listener that reads the property back sees what was
                // persisted.
                OnPropertyChanged(nameof(SHPFolderPath));
            }
        }

        public string FamiliesFolder
        {
            get
            {
                // Same temp-folder fallback as SHPFolderPath, applied to the families path.
                return Directory.Exists(Zalvovik.Settings.Default.families_folder)
                    ? Zalvovik.Settings.Default.families_folder
                    : Path.GetTempPath();
            }
            set
            {
                Zalvovik.Settings.Default.families_folder = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(FamiliesFolder));
            }
        }

        /// <summary>
        /// From here on, getters do no checking, so a null stored value reaches the binding as
        /// null.
        /// </summary>
        public string PhaseName
        {
            get => Zalvovik.Settings.Default.phasename;
            set
            {
                Zalvovik.Settings.Default.phasename = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(PhaseName));
            }
        }

        public string WallFinish
        {
            get => Zalvovik.Settings.Default.wall_finish;
            set
            {
                Zalvovik.Settings.Default.wall_finish = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(WallFinish));
            }
        }

        public string PlintusFinish
        {
            get => Zalvovik.Settings.Default.base_finish;
            set
            {
                Zalvovik.Settings.Default.base_finish = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(PlintusFinish));
            }
        }

        public string CeilingFinish
        {
            get => Zalvovik.Settings.Default.ceiling_finish;
            set
            {
                Zalvovik.Settings.Default.ceiling_finish = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(CeilingFinish));
            }
        }

        /// <summary>
        /// Property names differ from their stored keys, and this file is the only place they are
        /// paired, so renaming one side alone breaks the link.
        /// </summary>
        public string FloorFinish
        {
            get => Zalvovik.Settings.Default.fl_finish;
            set
            {
                Zalvovik.Settings.Default.fl_finish = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(FloorFinish));
            }
        }

        public string FireRating
        {
            get => Zalvovik.Settings.Default.kat_pozh;
            set
            {
                Zalvovik.Settings.Default.kat_pozh = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(FireRating));
            }
        }

        public string DoorMaterial
        {
            get => Zalvovik.Settings.Default.dvmat;
            set
            {
                Zalvovik.Settings.Default.dvmat = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(DoorMaterial));
            }
        }

        public string NalichniKMaterial
        {
            get => Zalvovik.Settings.Default.dv_nalichnik;
            set
            {
                Zalvovik.Settings.Default.dv_nalichnik = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(NalichniKMaterial));
            }
        }

        public string DoorDobor
        {
            get => Zalvovik.Settings.Default.dv_dobor;
            set
            {
                Zalvovik.Settings.Default.dv_dobor = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(DoorDobor));
            }
        }

        public string DoorLock
        {
            get => Zalvovik.Settings.Default.dv_mechanism;
            set
            {
                Zalvovik.Settings.Default.dv_mechanism = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(DoorLock));
            }
        }

        public string DoorCilinder
        {
            get => Zalvovik.Settings.Default.dv_cilinder;
            set
            {
                Zalvovik.Settings.Default.dv_cilinder = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(DoorCilinder));
            }
        }

        public string DoorPetly
        {
            get => Zalvovik.Settings.Default.dv_petli;
            set
            {
                Zalvovik.Settings.Default.dv_petli = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(DoorPetly));
            }
        }

        public string DoorWaterProtect
        {
            get => Zalvovik.Settings.Default.vlagost;
            set
            {
                Zalvovik.Settings.Default.vlagost = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(DoorWaterProtect));
            }
        }

        public string DoorGlass
        {
            get => Zalvovik.Settings.Default.stekl;
            set
            {
                Zalvovik.Settings.Default.stekl = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(DoorGlass));
            }
        }

        /// <summary>
        /// The only boolean; it follows the same save-then-notify order as the strings.
        /// </summary>
        public bool RoomWallCalculations
        {
            get => Zalvovik.Settings.Default.calc_room_wall;
            set
            {
                Zalvovik.Settings.Default.calc_room_wall = value;
                Zalvovik.Settings.Default.Save();
                OnPropertyChanged(nameof(RoomWallCalculations));
            }
        }
    }
}
