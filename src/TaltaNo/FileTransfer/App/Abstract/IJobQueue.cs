namespace TaltaNo.FileTransfer.App.Abstract
{
    /// <summary>
    /// Raised after a job has been added to the queue.
    /// </summary>
    public delegate void JobNotification();

    /// <summary>
    /// Queue of jobs waiting to be run.
    /// </summary>
    public interface IJobQueue
    {
        void EnqueueJob(IJob job);

        bool TryDequeueJob(out IJob? job);

        event JobNotification? JobAddedToQueueEvent;
    }
}
