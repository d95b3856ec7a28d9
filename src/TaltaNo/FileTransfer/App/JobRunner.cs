/*
 * Hosted service that takes jobs from the shared queue one at a time and awaits each before taking
 * the next, so jobs in this runner never overlap. With the queue empty, it sleeps up to 5 seconds
 * or until the queue's add event signals it. It subscribes in the constructor, so jobs added
 * before the service starts still set the signal.
 */
using System;
using System.Threading.Tasks;
using Amazon.S3;
using TaltaNo.FileTransfer.App.Abstract;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Amazon.S3.Model;
using Microsoft.Extensions.Logging;

namespace TaltaNo.FileTransfer.App
{
    public class JobRunner : BackgroundService
    {
        private readonly ILogger<JobRunner> _logger;
        private readonly IJobQueue _queue;
        private Task? _workerTask;
        TimeSpan loopTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Created signaled, so the first empty-queue wait returns at once and the loop checks the
        /// queue again.
        /// </summary>
        System.Threading.AutoResetEvent newJobEvent = new AutoResetEvent(true);

        public JobRunner(ILogger<JobRunner> logger, IJobQueue queue)
        {
            logger.LogInformation("JobRunner created!");
            _logger = logger;
            _queue = queue;
            _queue.JobAddedToQueueEvent += NewJobEvent;
        }

        private async Task DoWorkAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("JobRunner starting...");

            while (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogDebug("Looping job runner");
                if (_queue.TryDequeueJob(out IJob? job) && job != null)
                {
                    _logger.LogInformation("Found new job, running!");
                    await job.Run();
                }
                else
                {
                    _logger.LogDebug("No new jobs, going to sleep");
                    // A signal raised while a job was running stays set in the AutoResetEvent, so
                    // this wait then returns straight away. Otherwise the loop polls again after
                    // at most 5 seconds.
                    newJobEvent.WaitOne(loopTimeout);
                }
            }
            _logger.LogInformation("JobRunner stopped!");
        }

        private void NewJobEvent()
        {
            _logger.LogDebug("New job event triggered!");
            newJobEvent.Set();
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The host gets a completed task back and does not track the loop.
            _workerTask = new Task(async () => await DoWorkAsync(stoppingToken));
            _workerTask.Start();
            return Task.CompletedTask;
        }
    }
}
