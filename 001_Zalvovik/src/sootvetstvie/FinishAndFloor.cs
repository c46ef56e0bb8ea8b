/*
 * Pairs a room finish string with its chosen floor type and id.
 */
namespace sootvetstvie
{
    public class FinishAndFloor 
    {
        public string Finish { get; set; }
        public FloorsInfo FloorsInfo { get; set; }
        public int Id { get; set; }

        
    }
}
