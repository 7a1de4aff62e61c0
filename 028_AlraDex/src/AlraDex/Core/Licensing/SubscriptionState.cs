/*
 * Licensing states; SignedOut is first, so it is the default value.
 */
namespace AlraDex.Core.Licensing {
    public enum SubscriptionState {
        SignedOut,

        NoSubscription,

        Active,

        SeatLimit
    }
}
