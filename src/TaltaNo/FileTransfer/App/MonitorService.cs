/*
 * Reads each child of the DownloadMonitors configuration section, gets a new download monitor for
 * it (the monitor is registered transient), initializes it from the entry's RemoteBucket,
 * RemotePath, LocalPath and Interval, keeps it in a list and starts it with the host's stopping
 * token. When the host stops, each kept monitor is stopped before the base class cancels
 * ExecuteAsync.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TaltaNo.FileTransfer.App.Abstract;

namespace TaltaNo.FileTransfer.App
{
    /// <summary>
    /// Starts one download monitor for each entry of the DownloadMonitors section and stops them
    /// when the host stops.
    /// </summary>
    public class MonitorService : BackgroundService
    {
        private readonly IServiceProvider _services;
        private readonly IConfiguration _configuration;
        private readonly List<IMonitor> _monitors = new List<IMonitor>();

        public MonitorService(IServiceProvider services, IConfiguration configuration)
        {
            _services = services;
            _configuration = configuration;
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            foreach (var entry in _configuration.GetSection("DownloadMonitors").GetChildren())
            {
                var monitor = _services.GetRequiredService<IDownloadMonitor>();
                // Initialize has to come before StartMonitor; a missing Interval reads as 0, and a
                // missing string key passes null despite the null-forgiving operator.
                monitor.Initialize(entry["RemoteBucket"]!, entry["RemotePath"]!, entry["LocalPath"]!, entry.GetValue<int>("Interval"));
                _monitors.Add(monitor);
                monitor.StartMonitor(stoppingToken);
            }
            // Returns a completed task right after starting the monitors, so the host never waits
            // on them here.
            return Task.CompletedTask;
        }

        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            // Only monitors added to the list by ExecuteAsync get stopped.
            _monitors.ForEach(monitor => monitor.StopMonitor());
            await base.StopAsync(stoppingToken);
        }
    }
}
