/*
 * One imported report as a list of clash tests. TotalCount sums the items of all tests, and
 * AllItems flattens them in test order.
 */
using System.Collections.Generic;

namespace ClashReporting
{
    // Import jednoho reportu.
    public class ClashReport
    {
        public ExportFormat Source;
        public string Title;
        public string SourcePath;
        public List<ClashTest> Tests = new List<ClashTest>();
        public List<string> UnresolvedTagNames = new List<string>();

        public int TotalCount
        {
            get
            {
                var count = 0;
                foreach (var test in Tests)
                {
                    count += test.Items.Count;
                }
                return count;
            }
        }

        /// <summary>
        /// Lazy: the lists are read only during enumeration, so changing Tests or an Items list
        /// mid-loop makes the list enumerator throw.
        /// </summary>
        public IEnumerable<ClashResult> AllItems
        {
            get
            {
                foreach (var test in Tests)
                {
                    foreach (var item in test.Items)
                    {
                        yield return item;
                    }
                }
            }
        }
    }
}
