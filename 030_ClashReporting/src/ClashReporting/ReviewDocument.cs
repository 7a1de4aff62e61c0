/*
 * Plain data for a shared review file: a versioned document naming its report and update time. Its
 * items are keyed by string, and each carries a state, comment and assignee, who changed it last
 * and when, and its test and clash name.
 */
using System.Collections.Generic;

namespace ClashReporting
{
    // Sdílený dokument se stavem revize kolizí.
    public class ReviewDocument
    {
        public int version { get; set; }
        public string report { get; set; }
        public string updated { get; set; }
        public List<ReviewItem> items { get; set; }
    }

    public class ReviewItem
    {
        public string key { get; set; }
        public string state { get; set; }
        public string comment { get; set; }
        public string assignee { get; set; }

        // Kdo a kdy naposledy měnil.
        public string author { get; set; }
        public string changed { get; set; }

        public string test { get; set; }
        public string name { get; set; }
    }
}
