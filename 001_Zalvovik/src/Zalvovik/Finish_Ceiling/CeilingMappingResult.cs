/*
 * Pairs the finish-to-ceiling-type mappings with a list of rooms without a finish, as strings;
 * both lists start empty.
 */
using System.Collections.Generic;

namespace Zalvovik.Finish_Ceiling
{
    public class CeilingMappingResult
    {
        public IList<CeilingFinishMapping> Mappings { get; set; } = new List<CeilingFinishMapping>();
        public IList<string> RoomsWithoutFinish { get; set; } = new List<string>();
    }
}
