/*
 * Collects messages under one lock: free text is appended into a single newline-separated block,
 * and per-channel runs are kept in a list where each channel holds only its latest text. Text
 * returns the accumulated block when it is non-empty; otherwise it returns the newest run, or null
 * when there is neither.
 */
using System;
using System.Collections.Generic;

namespace ApartmentImport
{
    public sealed class MessageLog
    {
        private readonly object _gate = new object();

        private string _start;
        private readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> _runs
            = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();

        public string Text
        {
            get
            {
                lock (_gate)
                {
                    if (!string.IsNullOrEmpty(_start))
                    {
                        return _start;
                    }
                    // Runs are appended at the end, so the last entry is the newest; any appended
                    // text hides every run.
                    return _runs.Count > 0 ? _runs[_runs.Count - 1].Value : null;
                }
            }
        }
        
        public void AppendText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            lock (_gate)
            {
                _start = string.IsNullOrEmpty(_start) ? text : _start + Environment.NewLine + text;
            }
        }

        public void AddRun(string channel, string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            lock (_gate)
            {
                // Removing first keeps one entry per channel and moves a re-added channel to the
                // end, making it the one Text reports.
                RemoveRunsLocked(channel);
                _runs.Add(new System.Collections.Generic.KeyValuePair<string, string>(channel ?? string.Empty, text));
            }
        }

        public void RemoveRuns(string channel)
        {
            lock (_gate)
            {
                RemoveRunsLocked(channel);
            }
        }
        
        /// <summary>
        /// Caller must already hold _gate. A null channel matches entries stored under the empty
        /// string.
        /// </summary>
        private void RemoveRunsLocked(string channel)
        {
            var name = channel ?? string.Empty;
            _runs.RemoveAll(r => string.Equals(r.Key, name, StringComparison.Ordinal));
        }
    }
}
