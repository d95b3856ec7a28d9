namespace TaltaNo.FileTransfer.App.Abstract
{
    /// <summary>
    /// A unit of work that the job runner runs once.
    /// </summary>
    public interface IJob
    {
        Task Run();
    }
}
