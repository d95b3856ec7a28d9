using System.Reflection;
using Amazon.S3;
using Amazon.SecurityToken;
using log4net.Config;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TaltaNo.FileTransfer.App.Abstract;

namespace TaltaNo.FileTransfer.App
{
    /// <summary>
    /// Starts the host that runs the configured download monitors, the job runner and the
    /// heartbeat.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            BasicConfigurator.Configure(log4net.LogManager.GetRepository(Assembly.GetEntryAssembly()!));
            CreateHostBuilder(args).Build().Run();
        }

        /// <summary>
        /// The AWS clients take region, credentials and endpoint from the environment or the
        /// profile; one download monitor is created for each configured entry.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureServices(services =>
                {
                    services.AddSingleton<IAmazonS3, AmazonS3Client>();
                    services.AddSingleton<IAmazonSecurityTokenService, AmazonSecurityTokenServiceClient>();
                    services.AddSingleton<ICallbackService, CallbackService>();
                    services.AddSingleton<IJobQueue, JobQueue>();
                    services.AddTransient<IDownloadMonitor, DownloadMonitor>();
                    services.AddHostedService<JobRunner>();
                    services.AddHostedService<HeartBeatService>();
                    services.AddHostedService<MonitorService>();
                });
    }
}
