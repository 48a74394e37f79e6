/*
 * Records a check date for one section and event id pair.
 */
using System;

namespace MitaVel
{
    public class KSLastChecked
    {
        public int Section { get; set; }
        public int EventID { get; set; }
        public DateTime CheckedDate { get; set; }
    }
}
