namespace AlraDex.Core.Licensing
{
    /// <summary>Result of POST /user/auth.</summary>
    public class ShmAuthResult
    {
        /// <summary>
        /// True only with a non-empty session id in hand.
        /// </summary>
        public bool Ok;

        /// <summary>The cabinet could not be reached at all.</summary>
        public bool Offline;

        /// <summary>
        /// Sent back as the session_id cookie on every authenticated call.
        /// </summary>
        public string SessionId = string.Empty;
        public string Error = string.Empty;
        /// <summary>What the server or the network said besides the error, for the log.</summary>
        public string Detail = string.Empty;
    }

    /// <summary>Result of GET /user/service.</summary>
    public class ShmServicesResult
    {
        /// <summary>The call succeeded (the services list is authoritative ONLY when this holds).</summary>
        public bool Ok;

        /// <summary>An active (paid) subscription was found.</summary>
        public bool Active;

        /// <summary>Seat limit, 0 when the cabinet stated none.</summary>
        public int Seats;

        public bool Offline;
        public bool SessionExpired;

        public string ServiceName = string.Empty;
        public string Expire = string.Empty;
        public string UserServiceId = string.Empty;
        public string Category = string.Empty;
        public string Error = string.Empty;
        /// <summary>What the server or the network said besides the error, for the log.</summary>
        public string Detail = string.Empty;
    }

    /// <summary>Result of a remote-storage read or write.</summary>
    public class ShmStorageResult
    {
        public bool Ok;
        public bool Offline;
        public bool SessionExpired;
        /// <summary>
        /// Empty both for a 404 and for a blank stored value; SeatList.Parse reads either one as no
        /// seats.
        /// </summary>
        public string Body = string.Empty;
        public string Error = string.Empty;
        /// <summary>What the server or the network said besides the error, for the log.</summary>
        public string Detail = string.Empty;
    }
}
