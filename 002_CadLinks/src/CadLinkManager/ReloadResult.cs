/*
 * The outcome of a reload run; it starts as success with an empty Busy list.
 */
using System.Collections.Generic;

namespace CadLinkManager
{
    public class ReloadResult
    {
        public bool Ok = true;
        public string Reason;
        public List<string> Busy = new List<string>();
        public int Deleted;
    }
}
