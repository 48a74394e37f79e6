/*
 * Holiday record inheriting KSEntity, with a description, optional day-off date, and perpetual and
 * active flags.
 */
using System;

namespace MitaVel
{
    public class Holiday:KSEntity
    {
        public string Description { get; set; }
        public DateTime? DayOff_D { get; set; }
        public bool Perpetual { get; set; }
        public bool Active { get; set; }
        public string Notes { get; set; }
    }
}
