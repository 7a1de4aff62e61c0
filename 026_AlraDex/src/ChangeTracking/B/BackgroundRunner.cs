using System;
using System.Threading.Tasks;
using System.Windows;
using AlraDex.Core.Db;
using MySqlConnector;

namespace ChangeTracking.B
{
    /// <summary>Runs a window's slow work off its thread and hands the result back on it.</summary>
    public static class BackgroundRunner
    {
        /// <summary>done gets the work's result, or what failed makes of its exception.</summary>
        public static void Run<T>(Window owner, Func<T> work, Action<T> done, Func<Exception, T> failed)
        {
            var dispatcher = owner.Dispatcher;
            Task.Run(() =>
            {
                T result;
                try { result = work(); }
                catch (Exception ex) { result = failed(ex); }
                dispatcher.BeginInvoke((Action)(() => done(result)));
            });
        }
    }

    /// <summary>Whether the server takes the connection's user, before anything is created there.</summary>
    public static class ConnectionTester
    {
        /// <summary>Null when the server answers; otherwise the error.</summary>
        public static string Check(DbSettings settings)
        {
            try
            {
                using (var connection = new MySqlConnection(DbSchema.ConnectionString(settings, false)))
                    connection.Open();
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
