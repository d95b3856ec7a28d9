namespace TaltaNo.FileTransfer.App.Abstract
{
    /// <summary>
    /// Monitor of a bucket prefix whose objects are downloaded to a local directory.
    /// </summary>
    public interface IDownloadMonitor : IMonitor
    {
        /// <summary>
        /// Must be called before StartMonitor; the interval is in seconds.
        /// </summary>
        void Initialize(string remoteBucket, string remotePath, string localPath, int interval);
    }
}
