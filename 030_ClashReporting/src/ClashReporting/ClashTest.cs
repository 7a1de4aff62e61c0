using System.Collections.Generic;

namespace ClashReporting
{
    // Jeden clash test reportu se svými kolizemi.
    public class ClashTest
    {
        public string Name;
        public string TestType;
        public string Status;
        public List<ClashResult> Items = new List<ClashResult>();
    }
}
