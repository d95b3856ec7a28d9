/*
 * Polls an S3 bucket prefix on a timer and queues a DownloadJob for each non-empty object not
 * already being handled. A concurrent dictionary keyed by "bucket/key" acts as the claim. A key is
 * added before its job is queued and removed when the job's OnCompleted fires, so polls that run
 * while a download is queued or running skip that object. Initialize must come before
 * StartMonitor, which polls once synchronously and then starts a repeating timer at the configured
 * number of seconds.
 */
using Amazon.S3;
using Amazon.S3.Model;
using TaltaNo.FileTransfer.App.Abstract;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Timers;

namespace TaltaNo.FileTransfer.App
{
    public class DownloadMonitor : IDownloadMonitor, IMonitor
    {
        private readonly IServiceProvider _services;
        private readonly ILogger<DownloadMonitor> _logger;
        private readonly IJobQueue _jobQueue;
        private readonly IAmazonS3 _s3Client;
        private System.Timers.Timer? _timer;
        /// <summary>
        /// The value is the Guid of the job that claimed the key; it only serves to tell whether
        /// this call won the GetOrAdd.
        /// </summary>
        private readonly ConcurrentDictionary<string, Guid> _inProgress = new ConcurrentDictionary<string, Guid>();
        
        string _directory = string.Empty;
        string _remoteBucket = string.Empty;
        string _remotePath = string.Empty;
        /// <summary>
        /// Poll interval in seconds; stays 10 unless Initialize sets another.
        /// </summary>
        int _interval = 10;

        public DownloadMonitor(IServiceProvider services, ILogger<DownloadMonitor> logger, IJobQueue jobQueue, IAmazonS3 s3client)
        {
            _services = services;
            _logger = logger;
            _jobQueue = jobQueue;
            _s3Client = s3client;
        }

        public void Initialize(string remoteBucket, string remotePath, string localPath, int interval)
        {
            _remoteBucket = remoteBucket;
            _remotePath = remotePath;
            _directory = localPath;
            _interval = interval;
        }

        public void StartMonitor(CancellationToken stoppingToken)
        {
            _logger.LogInformation($"Starting monitoring on remote \"{_remoteBucket}/{_remotePath}\"");
            //Start immediately
            CheckRemoteAsync().Wait(stoppingToken);

            // An interval of 30 gives 30000 ms between polls.
            _timer = new System.Timers.Timer(_interval * 1000); //seconds to ms sleep
            _timer.Elapsed += OnTimer;
            // Elapsed fires on thread-pool threads, so a poll slower than the interval can overlap
            // the next one; the GetOrAdd claim stops such overlaps from queuing an object twice.
            _timer.AutoReset = true;
            _timer.Start();
        }

        private void OnTimer(object? source, ElapsedEventArgs e) { CheckRemoteAsync().Wait(); }

        public void StopMonitor()
        {
            _logger.LogInformation("Download timer stopping!");
            _timer?.Stop();
        }

        private async Task CheckRemoteAsync()
        {
            try
            {
                _logger.LogDebug($"Checking remote \"{_remoteBucket}/{_remotePath}\"...");

                var request = new ListObjectsV2Request()
                {
                    BucketName = _remoteBucket,
                    Prefix = _remotePath,
                    MaxKeys = 100
                };

                ListObjectsV2Response response;
                do
                {
                    response = await _s3Client.ListObjectsV2Async(request);
                    foreach (var item in response.S3Objects)
                    {
                        // Zero-byte objects are never queued.
                        if (item.Size > 0)
                        {
                            AddFileToJobqueue(_remoteBucket, item.Key);
                        }
                    }
                    request.ContinuationToken = response.NextContinuationToken;
                }
                while (response.IsTruncated);
            }
            catch (AmazonS3Exception ex)
            {
                _logger.LogError($"Could not check remote \"{_remoteBucket}/{_remotePath}\"! AWS reported error! Check credentials and spelling!");
                // The AWS error text is written only at debug level.
                _logger.LogDebug(ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.ToString());
            }
        }

        private string GetFilenameKey(string srcBucket, string srcKey) { return srcBucket + @"/" + srcKey; }

        private void AddFileToJobqueue(string srcBucket, string srcKey)
        {
            string key = GetFilenameKey(srcBucket, srcKey);
            Guid newJob = Guid.NewGuid();
            // GetOrAdd returns the Guid already stored if another poll claimed the key, so only
            // the caller whose new Guid was stored creates a job.
            var claimingJob = _inProgress.GetOrAdd(key, newJob);
            _logger.LogDebug($"Files in progress: {_inProgress.Count()}");
            if (claimingJob.Equals(newJob))
            {
                _logger.LogInformation("Creating new job for file: " + key);
                var job = new DownloadJob(
                    _services.GetRequiredService<ILogger<DownloadJob>>(),
                    _services.GetRequiredService<IAmazonS3>(),
                    _services.GetRequiredService<ICallbackService>());
                // Keys below sub-prefixes keep their folders under the local path, so that objects
                // with the same file name in different sub-prefixes don't overwrite each other; a
                // folder that would lead outside the local path is dropped.
                string localDirectory = Path.Combine(_directory, Path.GetDirectoryName(srcKey.Substring(_remotePath?.Length ?? 0).TrimStart('/')) ?? string.Empty);
                // The trailing "/" on both sides keeps a sibling such as "/data2" from counting as
                // inside "/data".
                if (!Path.GetFullPath(localDirectory + "/").StartsWith(Path.GetFullPath(_directory + "/")))
                {
                    localDirectory = _directory;
                }
                job.Initialize(srcBucket, srcKey, localDirectory);
                // Subscribed before queueing, so the claim is released even if the runner picks
                // the job up at once.
                job.OnCompleted += onDownloadCompleted;
                _jobQueue.EnqueueJob(job);
            }
            else
            {
                _logger.LogDebug("File is already being processed!");
            }
        }

        private void onDownloadCompleted(object? sender, EventArgs e)
        {
            var job = sender as DownloadJob;
            if (job != null)
            {
                // Releases the claim; an object still in the bucket, for example after a failed
                // download, is queued again on the next poll.
                _inProgress.Remove(GetFilenameKey(job.SourceBucket, job.SourceKey), out _);
            }
        }
    }
}
