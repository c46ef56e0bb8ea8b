/*
 * Data holders for stair finishing. StairFinishPreparation carries what the service found in the
 * project: stairs present, level and type lists, and the initial selection mode.
 * StairFinishOptions carries the user's choices of types, level and which finishes to create.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace stair;

public sealed class StairFinishPreparation
{
    public bool HasStairs { get; set; }

    public bool HasSelectedStairs { get; set; }

    public bool CanUseActiveView { get; set; }

    public StairFinishSelectionMode InitialSelectionMode { get; set; }

    public IList<Level> Levels { get; set; }

    public IList<Autodesk.Revit.DB.WallType> WallTypes { get; set; }

    public IList<FloorType> FloorTypes { get; set; }

    public IList<CeilingType> CeilingTypes { get; set; }
}

public sealed class StairFinishOptions
{
    public StairFinishSelectionMode SelectionMode { get; set; }

    /// <summary>
    /// The level and type choices are nullable, so any of them may be left unset.
    /// </summary>
    public Level? SelectedLevel { get; set; }

    public Autodesk.Revit.DB.WallType? SideWallType { get; set; }

    public FloorType? TopFloorType { get; set; }

    public CeilingType? BottomCeilingType { get; set; }

    public string RiserFinishTypeName { get; set; }

    public string RiserFloorComposition { get; set; }

    public double RiserFinishThicknessMm { get; set; }

    public bool CreateTopFloors { get; set; }

    public bool CreateSideWalls { get; set; }

    public bool CreateBottomCeilings { get; set; }

    public bool CreateRiserFinishes { get; set; }

    /// <summary>
    /// Defaults to false, so schedules are created only when this is set explicitly.
    /// </summary>
    public bool CreateSchedules { get; set; } = false;
}
