namespace TaltaNo.FileTransfer.App
{
    /// <summary>
    /// Direction codes as written to the transfer log; "DOWN" matches the literal used by
    /// DownloadJob.
    /// </summary>
    public static class TransferDirection
    {
        public const string Upload = "UP";
        public const string Download = "DOWN";

        public static string[] All = { Upload, Download };
    }
}
