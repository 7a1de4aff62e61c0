namespace AlraDex.Core.Watch {
    /// <summary>
    /// WatchMode chooses Immediate or OnReturn delivery; WatchOwnEdits tells whether changes made
    /// by this add-in are also reported.
    /// </summary>
    public interface IWatchesModel {
        Common.CommitMode WatchMode { get; }
        bool WatchOwnEdits { get; }
        void ModelChanged(Cloud.C change);
    }

    /// <summary>
    /// Receives Cloud.a changes, unlike IWatchesModel which receives Cloud.C.
    /// </summary>
    public interface IFollowsRevit {
        void RevitChanged(Cloud.a change);
    }
}
