namespace TaltaNo.FileTransfer.App.Abstract
{
    /// <summary>
    /// Watches a remote location and queues work for what it finds.
    /// </summary>
    public interface IMonitor
    {
        void StartMonitor(CancellationToken stoppingToken);

        void StopMonitor();
    }
}
