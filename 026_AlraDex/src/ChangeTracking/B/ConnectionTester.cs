using System;
using AlraDex.Core.Db;
using MySqlConnector;

namespace ChangeTracking.B
{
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
