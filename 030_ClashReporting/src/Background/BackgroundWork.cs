using System;
using System.Threading.Tasks;
using System.Windows;

namespace Background
{
    /// <summary>
    /// Runs a piece of work off the UI thread and hands its result, or the result made from its
    /// exception, back on the window's thread.
    /// </summary>
    public static class BackgroundWork
    {
        public static void Run<T>(Window owner, Func<T> work, Action<T> done, Func<Exception, T> failed)
        {
            Task.Run(() =>
            {
                T result;
                try { result = work(); }
                catch (Exception ex) { result = failed(ex); }
                owner.Dispatcher.BeginInvoke(new Action(() => done(result)));
            });
        }
    }
}
