using System;

namespace AlraDex.Core.Licensing
{
    /// <summary>Outcome of resolving this machine's subscription state.</summary>
    public class SubscriptionOutcome
    {
        /// <summary>
        /// True only when the services call succeeded; the run gate then trusts State instead of
        /// applying offline grace.
        /// </summary>
        public bool Ok;

        /// <summary>The cabinet could not be reached; the cached state was left untouched.</summary>
        public bool Offline;

        /// <summary>The cabinet rejected the session; the session is cleared.</summary>
        public bool SessionExpired;

        public AccountState State = new AccountState();

        public string Error = string.Empty;
    }

    /// <summary>
    /// Resolves this machine's subscription state from the ShM cabinet and classifies whether
    /// a paid capability may run.
    ///
    /// A subscription is decided over two HTTP calls:
    ///
    /// <list type="number">
    /// <item><description><c>GET /user/service</c> — the account's services, with their status,
    /// an <c>expire</c> date, and a <c>seats</c> limit.</description></item>
    /// <item><description><c>GET /storage/manage/alradex_hwid_{user_service_id}</c> — remote storage
    /// holds the seat bookkeeping.</description></item>
    /// </list>
    /// </summary>
    public static class Subscription
    {
        /// <summary>The cabinet the subscription page links the user to.</summary>
        public const string CabinetUrl = "https://lk.cabinet.example";

        /// <summary>Offline grace measured from the last successful check.</summary>
        public const int OfflineGraceDays = 14;

        /// <summary>The seat count applied when the cabinet states none.</summary>
        private const int DefaultSeats = 2;

        /// <summary>The state as of the last check, for the run gate (no network).</summary>
        public static AccountState Current
        {
            // Read from disk on every access, so a sign-in or refresh in another call is seen at
            // once.
            get { return AccountStore.Load(); }
        }

        /// <summary>
        /// Signs in, discovers the subscription, and enrolls this machine's seat. A successful
        /// sign-in always replaces the cached state; a failed one never does, so an offline failure
        /// after a previous sign-in leaves that state for the grace path.
        /// </summary>
        public static SubscriptionOutcome SignIn(string login, string password)
        {
            SubscriptionOutcome outcome = new SubscriptionOutcome();

            ShmAuthResult auth = ShmClient.Auth(login, password, 15);
            if (!auth.Ok)
            {
                outcome.Offline = auth.Offline;
                outcome.Error = auth.Error;
                // The previously cached state is returned unchanged and is not saved, so offline
                // grace still measures from the last good check.
                outcome.State = AccountStore.Load();
                return outcome;
            }

            // The new state starts blank, which drops the old seat and check data of any previous
            // account.
            AccountState st = new AccountState { Login = (login ?? string.Empty).Trim() };
            st.SessionId = auth.SessionId;

            ShmServicesResult services = ShmClient.Services(auth.SessionId);
            if (services.Ok)
            {
                ApplyServices(st, services, outcome);
            }
            else
            {
                // Saved even on failure, so a reachable cabinet that rejects the services call
                // ends any previous grace.
                st.State = SubscriptionState.NoSubscription;
                outcome.Error = services.Error;
                outcome.Offline = services.Offline;
            }

            AccountStore.Save(st);
            outcome.State = st;
            outcome.Ok = services.Ok;
            return outcome;
        }

        /// <summary>Forgets this machine's session. The seat it used stays in storage.</summary>
        public static void SignOut(string path = null)
        {
            AccountState st = AccountStore.Load(path);
            // Only the stored session is cleared; Login is kept so the sign-in form can be
            // pre-filled.
            st.SessionProtected = string.Empty;
            st.State = SubscriptionState.SignedOut;
            st.ServiceName = string.Empty;
            st.PaidUntil = string.Empty;
            // MinValue marks the state as never checked, so no grace can be computed from it.
            st.CheckedAtUtc = DateTime.MinValue;
            st.SeatsUsed = 0;
            st.SeatsLimit = 0;
            st.SeatBound = false;
            AccountStore.Save(st, path);
        }

        /// <summary>
        /// Re-checks the stored session against the cabinet. Offline failures leave the cached
        /// state untouched; a rejected session clears it.
        /// </summary>
        public static SubscriptionOutcome Refresh(int timeoutSeconds = 10)
        {
            SubscriptionOutcome outcome = new SubscriptionOutcome { State = AccountStore.Load() };
            if (!outcome.State.IsSignedIn)
            {
                // Signed-out is not a failure; DecidePaid still returns SignInNeeded because
                // IsSignedIn is false.
                outcome.Ok = true;
                return outcome;
            }

            ShmServicesResult services = ShmClient.Services(outcome.State.SessionId, timeoutSeconds);
            if (services.Offline)
            {
                outcome.Offline = true;
                outcome.Error = services.Error;
                return outcome;
            }

            if (services.SessionExpired)
            {
                // SignOut saves to disk; reloading picks up the cleared state instead of the stale
                // copy held here.
                SignOut();
                outcome.State = AccountStore.Load();
                outcome.SessionExpired = true;
                outcome.Error = services.Error;
                return outcome;
            }

            if (!services.Ok)
            {
                // An HTTP error that is neither offline nor an expired session leaves the cached
                // state as it was, and Ok false routes DecidePaid into the grace check.
                outcome.Error = services.Error;
                return outcome;
            }

            // Storage calls get half the refresh budget, but never under 2 seconds. Example: 10
            // gives 5, and 3 gives 2 (Send then raises it to its 5-second floor).
            ApplyServices(outcome.State, services, outcome, Math.Max(2, timeoutSeconds / 2));
            AccountStore.Save(outcome.State);
            outcome.Ok = true;
            return outcome;
        }

        /// <summary>
        /// Decides the run-gate for a paid capability.
        /// Pure, for testing.
        ///
        /// Offline grace: a paid capability keeps running for <see cref="OfflineGraceDays"/> days
        /// from the last successful check. Past that it stops until connectivity is restored.
        /// </summary>
        public static PaidVerdict DecidePaid(SubscriptionOutcome outcome, DateTime nowUtc)
        {
            AccountState st = (outcome != null && outcome.State != null) ? outcome.State : new AccountState();
            // An expired session wins over any cached Active state, so there is no offline grace
            // after the cabinet has rejected the session.
            if (outcome == null || outcome.SessionExpired || !st.IsSignedIn)
            {
                return PaidVerdict.SignInNeeded;
            }

            if (outcome.Ok)
            {
                switch (st.State)
                {
                    case SubscriptionState.Active:
                        return PaidVerdict.Allow;
                    case SubscriptionState.SeatLimit:
                        return PaidVerdict.SeatLimit;
                    default:
                        return PaidVerdict.NoSubscription;
                }
            }

            if (st.State == SubscriptionState.Active || st.State == SubscriptionState.SeatLimit)
            {
                // Strictly greater than: on day 14 the feature still runs, and from day 15 it
                // stops.
                if (st.DaysSinceCheck(nowUtc) > OfflineGraceDays)
                {
                    return PaidVerdict.OfflineExpired;
                }

                // A cached seat-limit verdict stays limited offline; offline grace never upgrades
                // it to allowed.
                return st.State == SubscriptionState.Active ? PaidVerdict.AllowOffline : PaidVerdict.SeatLimit;
            }

            return PaidVerdict.NoSubscription;
        }

        /// <summary>Outcome of the run-gate for a paid capability.</summary>
        public enum PaidVerdict
        {
            Allow = 0,

            /// <summary>Active as of the last check, which failed now but is still within offline grace.</summary>
            AllowOffline,

            SignInNeeded,
            NoSubscription,
            SeatLimit,

            /// <summary>Offline grace (<see cref="OfflineGraceDays"/> days) has run out.</summary>
            OfflineExpired
        }

        // ------------------------------------------------------------------

        private static void ApplyServices(AccountState state, ShmServicesResult services, SubscriptionOutcome outcome, int storageTimeoutSeconds = 10)
        {
            state.ServiceName = services.ServiceName;
            state.PaidUntil = services.Expire;
            // Local UTC time of this successful check; DaysSinceCheck measures offline grace from
            // it.
            state.CheckedAtUtc = DateTime.UtcNow;

            if (!services.Active)
            {
                // Covers blocked, not paid, and no services at all.
                state.State = SubscriptionState.NoSubscription;
                state.SeatsUsed = 0;
                state.SeatsLimit = 0;
                state.SeatBound = false;
                return;
            }

            // Seat enrollment runs only for an active service; an inactive one never touches
            // storage.
            Heartbeat(state, services, outcome, storageTimeoutSeconds);
        }

        /// <summary>
        /// Enrolls this hardware's seat in the subscription's storage, reporting both the state and
        /// the count that produced it.
        /// </summary>
        private static void Heartbeat(AccountState state, ShmServicesResult services, SubscriptionOutcome outcome, int timeoutSeconds)
        {
            if (string.IsNullOrEmpty(services.UserServiceId))
            {
                // Active, but no service id to key storage by: fail open on the seat.
                state.State = SubscriptionState.Active;
                state.SeatsUsed = 0;
                state.SeatsLimit = 0;
                state.SeatBound = true;
                return;
            }

            // One storage key per purchased service, so every machine on the same subscription
            // shares a single seat list.
            string key = "alradex_hwid_" + services.UserServiceId;
            ShmStorageResult listing = ShmClient.StorageGet(state.SessionId, key, timeoutSeconds);
            if (!listing.Ok)
            {
                outcome.Offline = outcome.Offline || listing.Offline;
                if (string.IsNullOrEmpty(outcome.Error))
                {
                    outcome.Error = listing.Error;
                }

                // Keep the cached verdict: an account at its seat limit stays limited offline,
                // and a bound seat keeps working through a connectivity blip.
                state.State = state.SeatBound || state.SeatsLimit == 0
                    ? SubscriptionState.Active : SubscriptionState.SeatLimit;
                return;
            }

            SeatList seatList = SeatList.Parse(listing.Body);

            // Fill keeps Seats at 0 unless the cabinet states a positive number, so 0 here means
            // "unstated".
            int limit = services.Seats > 0 ? services.Seats : DefaultSeats;
            // Taken before TouchOrAdd, which would otherwise make every HWID look already
            // enrolled.
            bool already = seatList.Seats.ContainsKey(Hwid.Value);
            // Fixed ISO-8601 UTC format, so stored timestamps from different machines compare the
            // same way.
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
            bool bound = seatList.TouchOrAdd(Hwid.Value, Hwid.MachineName, limit, now);

            if (bound)
            {
                // A new seat must really be stored: a write that fails is a dropped seat, not a free one.
                ShmStorageResult write = ShmClient.StoragePut(state.SessionId, key, seatList.ToJson(), timeoutSeconds);
                // A failed write only revokes a seat new to this call; an already-enrolled seat
                // stays bound even if its last-seen refresh was lost.
                if (!write.Ok && !already)
                {
                    bound = false;
                    outcome.Offline = outcome.Offline || write.Offline;
                    if (string.IsNullOrEmpty(outcome.Error))
                    {
                        outcome.Error = write.Error;
                    }
                }
            }

            state.SeatsLimit = limit;
            // When refused, the count is capped at the limit for display. Example: 4 stored seats
            // and a limit of 2 show 2/2.
            state.SeatsUsed = bound ? seatList.Count : Math.Min(seatList.Count, limit);
            state.SeatBound = bound;
            state.State = bound ? SubscriptionState.Active : SubscriptionState.SeatLimit;
        }

        /// <summary>Opens the cabinet (tariff and invoice).</summary>
        public static void OpenCabinet()
        {
            Open(CabinetUrl);
        }

        /// <summary>Opens the Telegram bot support chat.</summary>
        public static void OpenBot()
        {
            // The handle is written with an @ and trimmed here, so the URL holds only the bare bot
            // name.
            Open("https://t.me/" + "@support_example_bot".TrimStart('@'));
        }

        private static void Open(string url)
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Nothing useful to do without a browser.
            }
        }
    }
}
