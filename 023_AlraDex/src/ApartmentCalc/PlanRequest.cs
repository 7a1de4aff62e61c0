/*
 * Carries the options and target rooms for one planning request, with a views index settable only
 * inside the assembly.
 */
using System.Collections.Generic;

namespace ApartmentCalc
{
    public class PlanRequest
    {
        public string IdParameter { get; set; }

        public bool NoPlanType { get; set; }

        public int RoomCount { get; set; }

        public int WithParameter { get; set; }

        public List<RoomInfo> Targets { get; } = new List<RoomInfo>();

        internal RoomIndex Views { get; set; }
    }
}
