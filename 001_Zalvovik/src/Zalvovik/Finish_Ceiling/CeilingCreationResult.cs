/*
 * Reports how long ceiling creation took and collects error messages in a list that starts empty.
 */
using System;
using System.Collections.Generic;

namespace Zalvovik.Finish_Ceiling
{
    public class CeilingCreationResult
    {
        public TimeSpan Elapsed { get; set; }
        public IList<string> Errors { get; set; } = new List<string>();
    }
}
