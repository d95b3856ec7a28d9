/*
 * Hosted service that sends a "Startup" heartbeat, then one heartbeat every 600 seconds while not
 * cancelled, and a "Shutdown" heartbeat when the host stops it. ExecuteAsync starts the loop on
 * its own task and returns at once, so host startup doesn't wait on it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TaltaNo.FileTransfer.App
{
    public class HeartBeatService : BackgroundService
    {
        private readonly ILogger<HeartBeatService> _logger;
        private readonly ICallbackService _callbackService;
        private Task? _workerTask;
        TimeSpan heartBeatInterval = TimeSpan.FromSeconds(600);
        System.Threading.AutoResetEvent sleepEvent = new AutoResetEvent(false);

        public HeartBeatService(ILogger<HeartBeatService> logger, ICallbackService callbackService)
        {
            logger.LogInformation("Heartbeat service created!");
            _logger = logger;
            _callbackService = callbackService;
        }
        private async Task DoWorkAsync(CancellationToken stoppingToken)
        {
            _logger.LogInformation("Heartbeat service starting...");

            await _callbackService.SendHeartbeat("Startup");

            while (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogDebug("Heartbeat sleeping");
                // Each wait lasts the full interval unless the event is set, and cancellation is
                // checked only after the wait returns.
                sleepEvent.WaitOne(heartBeatInterval);
                _logger.LogInformation("Sending heartbeat...");
                await _callbackService.SendHeartbeat();
            }
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The host gets a completed task back and does not track the loop.
            _workerTask = new Task(async () => await DoWorkAsync(stoppingToken));
            _workerTask.Start();
            return Task.CompletedTask;
        }

        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            // Sent before base.StopAsync cancels the stopping token.
            await _callbackService.SendHeartbeat("Shutdown");
            _logger.LogInformation("Heartbeat service stopped!");
            await base.StopAsync(stoppingToken);
        }
    }
}
