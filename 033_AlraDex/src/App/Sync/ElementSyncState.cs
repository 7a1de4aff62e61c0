/*
 * Names four integer-coded element sync states, numbered zero to three.
 */
namespace App.Sync {
    public enum ElementSyncState : int {
        /// <summary>
        /// Being zero, Delete is also the default value of this enum.
        /// </summary>
        Delete = 0,
        RevitKeeps = 1,
        Unchecked = 2,
        Busy = 3,
    }
}
