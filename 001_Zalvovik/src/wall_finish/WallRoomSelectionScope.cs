/*
 * Room scope for wall finishes: all, active view, selection, or level.
 */
namespace wall_finish
{
    public enum WallRoomSelectionScope
    {
        AllRooms,
        ActiveView,
        SelectedRooms,
        RoomsOnLevel
    }
}
