/*
 * Persists plugin settings through Zalvovik.Settings.Default behind a bindable object.
 * ZalvovikSettings keeps one static ZalvovikAppSettings instance that windows share. Each property
 * reads straight from the stored setting, and each setter writes the value, saves the whole
 * settings store immediately and raises PropertyChanged. No value is cached, so reads always
 * reflect the store, but change notifications reach only the listeners of the instance that was
 * assigned.
 */
using System.IO;

namespace data;

/// <summary>
/// Открытые свойства, читающие и записывающие значения файла настроек.
/// </summary>
public static class ZalvovikSettings
{
    /// <summary>
    /// This is a public, assignable static field. Code that replaces it leaves earlier holders
    /// bound to the old object, although both objects still read and write the same stored
    /// settings.
    /// </summary>
    public static ZalvovikAppSettings ZalvovikDataSettings = new();
}

public class ZalvovikAppSettings : Core.Mvvm.ObservableObject
{
    /// <summary>
    /// The getter falls back to the system temp folder when the stored directory does not exist.
    /// After assigning a path that is later removed, the property returns the temp path while the
    /// stored value stays unchanged.
    /// </summary>
    public string SHPFolderPath
    {
        get => Directory.Exists(Zalvovik.Settings.Default.fop_copy_path8)
            ? Zalvovik.Settings.Default.fop_copy_path8
            : Path.GetTempPath();
        // Setters do not compare against the current value, so assigning the same path still saves
        // and notifies.
        set
        {
            Zalvovik.Settings.Default.fop_copy_path8 = value;
            Zalvovik.Settings.Default.Save();
            // Notification follows the save, so a listener that reads the property sees the stored
            // value, or the temp path if that folder is missing.
            OnPropertyChanged(nameof(SHPFolderPath));
        }
    }

    public string FamiliesFolder
    {
        // Same fallback as SHPFolderPath, applied to the families_folder key.
        get => Directory.Exists(Zalvovik.Settings.Default.families_folder)
            ? Zalvovik.Settings.Default.families_folder
            : Path.GetTempPath();
        set
        {
            Zalvovik.Settings.Default.families_folder = value;
            Zalvovik.Settings.Default.Save();
            OnPropertyChanged(nameof(FamiliesFolder));
        }
    }

    /// <summary>
    /// A plain pass-through: the getter returns whatever phasename holds, with no check that a
    /// phase of that name exists in the open document.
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

    /// <summary>
    /// The finish, door and fire properties below use stored keys whose names differ from the
    /// property names; for example, FireRating reads and writes kat_pozh. A property name therefore
    /// cannot be used to find its stored key.
    /// </summary>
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
    /// The only boolean setting here; it round-trips calc_room_wall the same way and saves on each
    /// assignment.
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
