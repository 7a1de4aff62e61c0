/*
 * Signs users in, checks their subscription and decides whether the app may be used, keeping the
 * result in the `AccountState` that `AccountStore` persists. `SignIn` and `CheckSubscription` both
 * fetch subscription data, pass it through `ApplySubscription` and `ClaimSeat` to fill in the
 * state and seat counts, then save it. `GetAccessDecision` turns the resulting `CheckResult` into
 * a verdict, trusting a stored active state for a grace period when the check fails. Writes that
 * may race with a sign-out or a new session compare the stored `SessionProtected` value captured
 * before the network call. Only a matching session is reset, touched or saved.
 */
using System;
using System.Diagnostics;
using AlraDex.Core.Licensing;

namespace App.Store
{
    public static class AccountService
    {
        public const string CabinetUrl = "https://cabinet.portal.example";

        public const string CannotKeepSignIn = "Не удалось сохранить вход на этом компьютере. " +
            "Попробуйте войти ещё раз, а если не выйдет, перезагрузите компьютер.";

        private const string SignInChanged =
            "Пока шла проверка, вход изменился. Нажмите «Проверить» ещё раз.";

        /// <summary>
        /// When a check does not succeed, a stored `Active` or `SeatLimit` state is honoured only
        /// while `DaysSinceCheck` is at most this value. For example, 14 days still allows offline
        /// use and 15 gives `OfflineExpired`.
        /// </summary>
        public const int OfflineGraceDays = 14;
        /// <summary>
        /// Seat limit used when the subscription reports zero or fewer seats.
        /// </summary>
        private const int DefaultSeats = 2;

        /// <summary>
        /// Reloads from the store on every read, so nothing is cached here.
        /// </summary>
        public static AccountState Current { get { return AccountStore.Load(); } }

        public static CheckResult SignIn(string login, string password)
        {
            var result = new CheckResult();
            SessionResult session = y.A(login, password, 15);
            if (!session.Ok)
            {
                LogFailure(la.Messages.iK(), session.Error, session.Detail);
                result.Offline = session.Offline;
                result.Error = session.Error;
                result.State = AccountStore.Load();
                return result;
            }
            // The new account keeps only `MachineIdProtected` and `MaxSeenUtc` from the stored
            // state, so stale subscription fields from an earlier login are dropped.
            AccountState previous = AccountStore.Load();
            var account = new AccountState
            {
                Login = (login ?? string.Empty).Trim(),
                MachineIdProtected = previous.MachineIdProtected,
                MaxSeenUtc = previous.MaxSeenUtc,
                SessionId = session.SessionId
            };
            // If the freshly built account still does not count as signed in, nothing is saved and
            // the previous state is returned with an error.
            if (!account.IsSignedIn)
            {
                Batching.DiagnosticLog.A(la.Messages.ik());
                result.Error = la.Messages.iL();
                result.State = previous;
                return result;
            }
            SubscriptionResult subscription = y.A(session.SessionId, 10);
            // A failed subscription fetch still leaves a signed-in account, marked
            // `NoSubscription`, which is saved below.
            if (subscription.Ok) ApplySubscription(account, subscription, result);
            else
            {
                LogFailure(la.Messages.il(), subscription.Error, subscription.Detail);
                account.State = SubscriptionState.NoSubscription;
                result.Error = subscription.Error;
                result.Offline = subscription.Offline;
            }
            if (!AccountStore.Save(account))
            {
                result.Error = la.Messages.iL();
                result.Ok = false;
                result.State = AccountStore.Load();
                return result;
            }
            result.State = account;
            // `Ok` follows the subscription fetch, so a saved sign-in whose subscription fetch
            // failed is reported as not `Ok`.
            result.Ok = subscription.Ok;
            return result;
        }

        /// <summary>
        /// Resets unconditionally, whatever session is stored.
        /// </summary>
        public static void SignOut(string storeKey = null)
        {
            AccountStore.Update(
                delegate(AccountState state)
                {
                    ResetAccount(state);
                    return true;
                }, storeKey);
        }

        /// <summary>
        /// Resets only when the stored session equals the given one, with null and empty treated
        /// alike. It returns whether the reset happened, so a session that has already been
        /// replaced is left alone.
        /// </summary>
        internal static bool SignOutSession(string sessionProtected, string storeKey = null)
        {
            bool done = false;
            AccountStore.Update(
                delegate(AccountState state)
                {
                    if (!string.Equals(
                            state.SessionProtected ?? string.Empty, sessionProtected ?? string.Empty,
                            StringComparison.Ordinal))
                        return false;
                    ResetAccount(state);
                    done = true;
                    return true;
                }, storeKey);
            return done;
        }

        /// <summary>
        /// Clears session and subscription fields; `Login`, `MachineId` and `MaxSeenUtc` are not
        /// touched.
        /// </summary>
        private static void ResetAccount(AccountState state)
        {
            state.SessionProtected = string.Empty;
            state.State = SubscriptionState.SignedOut;
            state.ServiceName = string.Empty;
            state.PaidUntil = string.Empty;
            state.CheckedAtUtc = DateTime.MinValue;
            state.SeatsUsed = 0;
            state.SeatsLimit = 0;
            state.SeatBound = false;
        }

        public static CheckResult CheckSubscription(int timeout = 10)
        {
            var result = new CheckResult {State = AccountStore.Load()};
            string sessionProtected = result.State.SessionProtected;
            // Not signed in counts as a successful check with nothing to do; `GetAccessDecision`
            // then returns `SignInNeeded`.
            if (!result.State.IsSignedIn) { result.Ok = true; return result; }

            SubscriptionResult subscription = y.A(result.State.SessionId, timeout);
            // Offline is handled first: the stored subscription stays as it was and only the clock
            // is advanced.
            if (subscription.Offline)
            {
                LogFailure(la.Messages.iM(), subscription.Error, subscription.Detail);
                result.Offline = true;
                result.Error = subscription.Error;
                // `TouchClock` returns null when the session changed meanwhile, and the state
                // loaded at the start is then kept.
                result.State = TouchClock(sessionProtected) ?? result.State;
                return result;
            }
            if (subscription.SessionExpired)
            {
                bool signedOut = SignOutSession(sessionProtected);
                result.State = AccountStore.Load();
                // If the stored session is no longer the one that expired, it is not signed out.
                // `SessionExpired` stays false and the freshly loaded state is returned.
                if (!signedOut) { result.Error = la.Messages.im(); return result; }
                result.SessionExpired = true;
                result.Error = subscription.Error;
                return result;
            }
            if (!subscription.Ok)
            {
                LogFailure(la.Messages.iM(), subscription.Error, subscription.Detail);
                result.Error = subscription.Error;
                return result;
            }
            // Seat calls get half the timeout, but at least 2. For example, 10 gives 5 and 3 gives
            // 2.
            ApplySubscription(result.State, subscription, result, Math.Max(2, timeout / 2));
            // The save uses the session captured before the network calls. On failure, the fetched
            // state is discarded for the stored one.
            if (!AccountStore.SaveIfSession(result.State, sessionProtected))
            {
                result.State = AccountStore.Load();
                result.Error = la.Messages.im();
                result.Offline = false;
                return result;
            }
            result.Ok = true;
            return result;
        }

        private static AccountState TouchClock(string sessionProtected)
        {
            AccountState touched = null;
            AccountStore.Update(delegate(AccountState state)
            {
                if (!string.Equals(
                        state.SessionProtected ?? string.Empty, sessionProtected ?? string.Empty,
                        StringComparison.Ordinal)) return false;
                // Set before the clock changes so the caller gets the state even when nothing
                // needed saving.
                touched = state;
                DateTime previousSeen = state.MaxSeenUtc;
                state.SeeClock(DateTime.UtcNow);
                // The delegate returns true only when `SeeClock` moved `MaxSeenUtc`, matching the
                // other delegates, which return true only after changing the state.
                return state.MaxSeenUtc != previousSeen;
            });
            return touched;
        }

        private static void LogFailure(string context, string error, string detail)
        {
            // Nothing is logged when there is neither an error nor a detail.
            if (string.IsNullOrEmpty(error) && string.IsNullOrEmpty(detail)) return;
            Batching.DiagnosticLog.A(la.Messages.iN() + context + la.Messages.ag() + error +
                (string.IsNullOrEmpty(detail) ? string.Empty : la.Messages.@in() + detail + la.Messages.hb()));
        }

        public static AccessDecision GetAccessDecision(CheckResult result, DateTime now)
        {
            // A missing result or state is replaced by an empty `AccountState`, so the checks
            // below never dereference null.
            AccountState state = result != null && result.State != null ? result.State : new AccountState();
            if (result == null || result.SessionExpired || !state.IsSignedIn) return AccessDecision.SignInNeeded;
            if (result.Ok)
            {
                switch (state.State)
                {
                    case SubscriptionState.Active: return AccessDecision.Allow;
                    case SubscriptionState.SeatLimit: return AccessDecision.SeatLimit;
                    default: return AccessDecision.NoSubscription;
                }
            }
            // When the check did not succeed, a previously stored `Active` or `SeatLimit` state is
            // trusted until the grace period runs out.
            if (state.State == SubscriptionState.Active || state.State == SubscriptionState.SeatLimit)
            {
                if (state.DaysSinceCheck(now) > OfflineGraceDays) return AccessDecision.OfflineExpired;
                return state.State == SubscriptionState.Active
                    ? AccessDecision.AllowOffline : AccessDecision.SeatLimit;
            }
            return AccessDecision.NoSubscription;
        }

        private static void ApplySubscription(AccountState account, SubscriptionResult subscription, CheckResult result, int timeout = 10)
        {
            account.ServiceName = subscription.ServiceName;
            account.PaidUntil = subscription.Expire;
            account.CheckedAtUtc = DateTime.UtcNow;
            // `MaxSeenUtc` is reset to the check time, so both clocks start from the same point.
            account.MaxSeenUtc = account.CheckedAtUtc;
            if (!subscription.Active)
            {
                account.State = SubscriptionState.NoSubscription;
                account.SeatsUsed = 0;
                account.SeatsLimit = 0;
                account.SeatBound = false;
                return;
            }
            ClaimSeat(account, subscription, result, timeout);
        }

        private static void ClaimSeat(AccountState account, SubscriptionResult subscription, CheckResult result, int timeout)
        {
            // Without a `UserServiceId` there is no seat table, and the account is treated as
            // bound with no seat counts.
            if (string.IsNullOrEmpty(subscription.UserServiceId))
            {
                account.State = SubscriptionState.Active;
                account.SeatsUsed = 0;
                account.SeatsLimit = 0;
                account.SeatBound = true;
                return;
            }

            string machineId;
            // If the first call fails, a machine id stored earlier is reused. With neither, no
            // seat can be claimed.
            if (Z.A(out machineId)) account.MachineId = machineId;
            else if (!string.IsNullOrEmpty(account.MachineId)) machineId = account.MachineId;
            else
            {
                Batching.DiagnosticLog.A(la.Messages.iO());
                // The fallback keeps `Active` if the machine was bound before or no limit is
                // known, otherwise `SeatLimit`. A fresh sign-in has `SeatBound` false and
                // `SeatsLimit` 0, so it gets `Active`.
                account.State = (account.SeatBound || account.SeatsLimit == 0)
                    ? SubscriptionState.Active : SubscriptionState.SeatLimit;
                return;
            }

            // Each `UserServiceId` gets its own seat table key.
            string seatsKey = la.Messages.io() + subscription.UserServiceId;
            ApiResponse loaded = y.a(account.SessionId, seatsKey, timeout);
            if (!loaded.Ok)
            {
                LogFailure(la.Messages.iP(), loaded.Error, loaded.Detail);
                result.Offline = result.Offline || loaded.Offline;
                if (string.IsNullOrEmpty(result.Error)) result.Error = loaded.Error;
                account.State = (account.SeatBound || account.SeatsLimit == 0)
                    ? SubscriptionState.Active : SubscriptionState.SeatLimit;
                return;
            }

            SeatTable seats = SeatTable.Parse(loaded.Body);
            int limit = subscription.Seats > 0 ? subscription.Seats : DefaultSeats;
            // Recorded before the add, so a failed write can still keep a seat this machine
            // already held.
            bool known = seats.Seats.ContainsKey(machineId);
            string stamp = DateTime.UtcNow.ToString(la.Messages.HG());
            bool bound = seats.TryAddOrUpdate(machineId, Z.MachineName, limit, stamp);
            if (bound)
            {
                ApiResponse saved = y.A(account.SessionId, seatsKey, seats.Serialize(), timeout);
                if (!saved.Ok) { LogFailure(la.Messages.ip(), saved.Error, saved.Detail); }
                // A failed write revokes the seat only when this machine was not in the table
                // before.
                if (!saved.Ok && !known)
                {
                    bound = false;
                    result.Offline = result.Offline || saved.Offline;
                    if (string.IsNullOrEmpty(result.Error)) result.Error = saved.Error;
                }
            }
            account.SeatsLimit = limit;
            // An unbound machine reports at most the limit. For example, 3 entries with limit 2
            // shows 2 used.
            account.SeatsUsed = bound ? seats.Count : Math.Min(seats.Count, limit);
            account.SeatBound = bound;
            account.State = bound ? SubscriptionState.Active : SubscriptionState.SeatLimit;
        }

        public static void OpenCabinet() { OpenUrl(la.Messages.iQ()); }

        /// <summary>
        /// Leading '@' characters are removed before the value is appended.
        /// </summary>
        public static void OpenContact() { OpenUrl(la.Messages.bd() + la.Messages.iq().TrimStart('@')); }

        private static void OpenUrl(string url)
        {
            try
            {
                // `UseShellExecute` lets the system's default handler open the URL; any failure to
                // start it is silently ignored.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Verdicts from `GetAccessDecision`; `AllowOffline` and `OfflineExpired` arise only when
        /// the check itself did not succeed.
        /// </summary>
        public enum AccessDecision { Allow, AllowOffline, SignInNeeded, NoSubscription, SeatLimit, OfflineExpired }
    }
}
