namespace AlraDex.Core.Queue
{
    // Asks the host for a later turn in which the queue is drained. False when the host
    // refused the request, so the queue can ask again.
    public interface IQueueSignal
    {
        bool Raise();
    }
}
