/*
 * How ceiling height is set: the room's highest point or a fixed value.
 */
namespace Zalvovik.Finish_Ceiling
{
    public enum CeilingHeightMode
    {
        RoomHighestPoint,
        FixedHeight
    }
}
