/*
 * Which rooms ceilings cover: all, active view, selected, or one level.
 */
namespace Zalvovik.Finish_Ceiling
{
    public enum CeilingRoomSelectionMode
    {
        AllRooms,
        ActiveView,
        SelectedRooms,
        RoomsOnLevel
    }
}
