/*
 * Room scope choices: all rooms, active view, selection, or level.
 */
namespace sootvetstvie
{
    public enum RoomSelectionScope
    {
        AllRooms,
        ActiveView,
        SelectedRooms,
        RoomsOnLevel
    }
}
