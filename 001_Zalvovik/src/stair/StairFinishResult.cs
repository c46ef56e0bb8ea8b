/*
 * Holds counts of stairs processed and of floor, wall, ceiling and riser finishes created, plus a
 * list of text messages.
 */
namespace stair
{
    public sealed class StairFinishResult
    {
        public int ProcessedStairs { get; set; }
        public int CreatedFloors { get; set; }
        public int CreatedWalls { get; set; }
        public int CreatedCeilings { get; set; }
        public int CreatedRiserFinishes { get; set; }
        /// <summary>
        /// Starts as an empty list, so messages can be added without a null check unless null is
        /// assigned through the setter.
        /// </summary>
        public System.Collections.Generic.IList<string> Messages { get; set; } = new System.Collections.Generic.List<string>();
    }
}
