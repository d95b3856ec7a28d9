namespace TaltaNo.FileTransfer.App
{
    /// <summary>
    /// Reports heartbeats and transfers; implementations log failures instead of throwing.
    /// </summary>
    public interface ICallbackService
    {
        Task SendHeartbeat(string eventtype = "Heartbeat");

        Task SendTransferlog(string direction, string localfilename, string remotefilename, long filesize, long duration);
    }
}
