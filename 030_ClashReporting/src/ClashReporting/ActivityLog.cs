using System;
using System.Diagnostics;
using AlraDex.Core;

namespace ClashReporting
{
    /// <summary>
    /// One long piece of work written to the diagnostics log: its start, then how it ended
    /// (with the count of what it produced, or the error) and how long it took.
    /// </summary>
    public sealed class ActivityLog : IDisposable
    {
        private readonly string _module;
        private readonly string _what;
        private readonly Stopwatch _watch = Stopwatch.StartNew();
        private bool _ended;

        private ActivityLog(string module, string what)
        {
            _module = module;
            _what = what;
        }

        public static ActivityLog Start(string module, string what, string detail)
        {
            var activity = new ActivityLog(module, what);
            Diagnostics.Line(module + ": " + what + (string.IsNullOrEmpty(detail) ? string.Empty : " " + detail));
            return activity;
        }

        public void Complete(int count)
        {
            End("done, " + count + " in " + _watch.ElapsedMilliseconds + " ms");
        }

        public void Fail(Exception error)
        {
            End("failed after " + _watch.ElapsedMilliseconds + " ms: " + RevitErrors.Line(_what, error));
        }

        public void Dispose()
        {
            End("stopped after " + _watch.ElapsedMilliseconds + " ms");
        }

        private void End(string how)
        {
            if (_ended) return;
            _ended = true;
            Diagnostics.Line(_module + ": " + _what + " " + how);
        }
    }
}
