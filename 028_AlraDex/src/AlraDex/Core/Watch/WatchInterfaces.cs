namespace AlraDex.Core.Watch {
    /// <summary>
    /// WatchMode chooses Immediately or OnReturn delivery; WatchOwnEdits tells whether changes made
    /// by this add-in are also reported.
    /// </summary>
    public interface IWatchesModel {
        WatchMode WatchMode { get; }
        bool WatchOwnEdits { get; }
        void ModelChanged(ModelChange change);
    }

    /// <summary>
    /// Receives RevitChange reconciliations, unlike IWatchesModel which receives ModelChange.
    /// </summary>
    public interface IFollowsRevit {
        void RevitChanged(RevitChange change);
    }

    /// <summary>
    /// A watching window that answers, before delivery, whether the pending changes matter to it.
    /// </summary>
    public interface IWatchRelevance {
        bool Matters(ModelChange change);
    }
}
