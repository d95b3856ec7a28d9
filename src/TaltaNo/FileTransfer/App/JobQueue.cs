/*
 * Thread-safe first-in, first-out queue of jobs shared by the download monitor, which enqueues,
 * and JobRunner, which dequeues. Each enqueue raises JobAddedToQueueEvent so a sleeping runner
 * wakes.
 */
using TaltaNo.FileTransfer.App.Abstract;
using System.Collections.Concurrent;

namespace TaltaNo.FileTransfer.App
{
    public class JobQueue : IJobQueue
    {
        private ConcurrentQueue<IJob> _queue = new ConcurrentQueue<IJob>();

        public void EnqueueJob(IJob job)
        {
            _queue.Enqueue(job);
            JobAddedToQueueEvent?.Invoke();
        }

        public bool TryDequeueJob(out IJob? job) { return _queue.TryDequeue(out job); }

        public event JobNotification? JobAddedToQueueEvent;
    }
}
