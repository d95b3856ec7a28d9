/*
 * Downloads one S3 object into a local directory, deletes it from the bucket and reports the
 * transfer through the callback service. Initialize must be called before Run to set the bucket,
 * key and destination. Run catches all errors, and OnCompleted fires at the end in every case so
 * the owner can release its claim on the object.
 */
using System.Diagnostics;
using Amazon.S3;
using Amazon.S3.Transfer;
using TaltaNo.FileTransfer.App.Abstract;
using Microsoft.Extensions.Logging;

namespace TaltaNo.FileTransfer.App
{
    public class DownloadJob : IJob
    {
        private readonly IAmazonS3 _s3Client;
        private readonly ICallbackService _callbackService;
        private readonly ILogger<DownloadJob> _logger;

        /// <summary>
        /// Read by DownloadMonitor to rebuild its in-progress key when the job completes.
        /// </summary>
        public string SourceBucket { get => _sourceBucket; }
        public string SourceKey { get => _sourceKey; }

        private string _sourceBucket = string.Empty;
        private string _sourceKey = string.Empty;
        private string _destinationDirectory = string.Empty;
        public event EventHandler? OnCompleted;

        public DownloadJob(ILogger<DownloadJob> logger, IAmazonS3 s3client, ICallbackService callbackService)
        {
            _s3Client = s3client;
            _callbackService = callbackService;
            _logger = logger;
        }

        public void Initialize(string sourceBucket, string sourceKey, string destinationDirectory)
        {
            _logger.LogInformation($"Creating download job for key \"{sourceKey}\" in bucket \"{sourceBucket}\"");
            _sourceBucket = sourceBucket;
            _sourceKey = sourceKey;
            _destinationDirectory = destinationDirectory;
        }

        public async Task Run()
        {
            try
            {
                // The timing covers the download, the delete and the size check, so the reported
                // duration includes the S3 delete.
                var watch = new Stopwatch();
                watch.Start();

                // The local name keeps only the last part of the key; the monitor hands keys of
                // sub-prefixes a directory of their own.
                string localFullname = Path.Combine(_destinationDirectory, Path.GetFileName(_sourceKey));
                TransferUtility utility = new TransferUtility(_s3Client);
                // The delete runs only after the download returns, so an object whose download
                // fails stays in the bucket for a later poll.
                await utility.DownloadAsync(localFullname, _sourceBucket, _sourceKey);
                // Objects are moved rather than copied. If this delete fails, the local file
                // exists but the object stays listed and is queued again after OnCompleted.
                await _s3Client.DeleteObjectAsync(_sourceBucket, _sourceKey);

                // Measure things
                long filesize = FileHelper.SafeGetSize(localFullname);
                watch.Stop();
                
                _logger.LogInformation("File was downloaded from S3 with success!");
                // The remote name is bucket/key, the same form DownloadMonitor uses for its
                // in-progress keys.
                await _callbackService.SendTransferlog(TransferDirection.Download, localFullname, _sourceBucket + @"/" + _sourceKey, filesize, watch.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);
                _logger.LogWarning("File transfer process wasn't completed successfully!");
            }
            finally
            {
                // Raised on failure too, so that the monitor frees the key and queues the object
                // again on its next poll.
                OnCompleted?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
