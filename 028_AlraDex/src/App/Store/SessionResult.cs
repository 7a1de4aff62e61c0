/*
 * Plain result carriers for the session, subscription and raw API calls used by `AccountService`.
 * Their strings default to empty, so callers can test them with `IsNullOrEmpty` or concatenate
 * them without null checks.
 */
using AlraDex.Core.Licensing;

namespace App.Store
{
    public class SessionResult
    {
        public bool Ok;
        public bool Offline;
        public string SessionId = string.Empty;
        public string Error = string.Empty;
        public string Detail = string.Empty;
    }

    public class SubscriptionResult
    {
        public bool Ok;
        public bool Active;
        /// <summary>
        /// Zero or less makes `ClaimSeat` fall back to `DefaultSeats`.
        /// </summary>
        public int Seats;
        public bool Offline;
        public bool SessionExpired;
        public string ServiceName = string.Empty;
        public string Expire = string.Empty;
        /// <summary>
        /// When empty, `ClaimSeat` skips the seat table and marks the account `Active`.
        /// </summary>
        public string UserServiceId = string.Empty;
        public string Category = string.Empty;
        public string Error = string.Empty;
        public string Detail = string.Empty;
    }

    public class ApiResponse
    {
        public bool Ok;
        public bool Offline;
        public bool SessionExpired;
        public string Body = string.Empty;
        public string Error = string.Empty;
        public string Detail = string.Empty;
    }
}
