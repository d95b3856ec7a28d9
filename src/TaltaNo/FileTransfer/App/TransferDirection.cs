namespace TaltaNo.FileTransfer.App
{
    /// <summary>
    /// Direction codes as written to the transfer log; DownloadJob reports with Download.
    /// </summary>
    public static class TransferDirection
    {
        public const string Upload = "UP";
        public const string Download = "DOWN";

        public static string[] All = { Upload, Download };
    }
}
