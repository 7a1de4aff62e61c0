namespace AlraDex.Core.Watch {
    public enum WatchMode {
        Immediately,
        OnReturn
    }
}
