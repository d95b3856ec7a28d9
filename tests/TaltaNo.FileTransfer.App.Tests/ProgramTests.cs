/*
 * Builds the real host through Program.CreateHostBuilder, passing monitor settings as command-line
 * arguments, and watches it only from outside: S3 listings, files in local directories, Timestream
 * records read back from the server's data dump, and errors caught by an in-process logger. Tests
 * wait with a bounded poll where they can and stop the host before most asserts. Random bucket
 * names keep each test's objects and transfer records apart on the one shared server.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TaltaNo.FileTransfer.App.Abstract;
using Xunit;

namespace TaltaNo.FileTransfer.App.Tests
{
    /// <summary>
    /// Runs the program as Program.CreateHostBuilder joins it, against the AWS stand-in that
    /// stubs/aws-server starts; each test uses a bucket of its own.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The /moto-api/data.json dump under this address is how the tests read Timestream records
        /// back.
        /// </summary>
        private static readonly string Endpoint = Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL")!;
        private static readonly HttpClient Http = new HttpClient();
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test sees only its own logged
        /// errors.
        /// </summary>
        private readonly LogList _log = new LogList();
        private readonly IAmazonS3 _s3 = new AmazonS3Client();

        // The jobs

        [Fact]
        public async Task Download_FetchesEachObjectUnderThePrefix_DeletesItAndLogsTheTransfer()
        {
            // Three keys lie under out/ and one outside it, so exactly three transfers are
            // expected.
            string bucket = await NewBucket("out/a.txt", "out/b.txt", "out/b/a.txt", "other/c.txt");
            // A zero-length folder marker equal to the prefix itself, which has to survive the
            // run.
            await _s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = "out/", ContentBody = "" });
            string local = Directory.CreateTempSubdirectory().FullName;
            using var host = CreateHost((bucket, local));

            await host.StartAsync();
            // If the count never reaches 3, Until gives up silently and the asserts below report
            // what is missing.
            await Until(async () => (await Transfers(bucket)).Count == 3);
            await host.StopAsync();

            Assert.Equal("out/a.txt", File.ReadAllText(Path.Combine(local, "a.txt")));
            Assert.Equal("out/b.txt", File.ReadAllText(Path.Combine(local, "b.txt")));
            Assert.Equal("out/b/a.txt", File.ReadAllText(Path.Combine(local, "b", "a.txt")));
            // ListObjectsV2 returns keys in ascending order, so "other/c.txt" sorts before "out/".
            Assert.Equal(new[] { "other/c.txt", "out/" }, await Keys(bucket));
            Assert.All(await Transfers(bucket), record =>
            {
                Assert.Equal("DOWN", Measure(record, "direction"));
                // Each object holds its own key and remotename is bucket + "/" + key, so the
                // expected size is the key length: "out/a.txt" gives 9.
                Assert.Equal((Measure(record, "remotename").Length - bucket.Length - 1).ToString(), Measure(record, "filesize"));
            });
        }

        [Fact]
        public async Task Heartbeat_IsSentAtStartupAndShutdown()
        {
            // The heartbeats table is shared, so the record at index before is the first one this
            // host sends.
            int before = (await Records("heartbeats")).Count;
            using var host = CreateHost((await NewBucket(), Directory.CreateTempSubdirectory().FullName));

            await host.StartAsync();
            await Until(async () => (await Records("heartbeats")).Count > before);
            var startup = (await Records("heartbeats"))[before];
            await host.StopAsync();

            Assert.Equal("Startup", (string?)startup["MeasureValue"]);
            Assert.Equal(new[] { "account", "hostname", "deviceid", "appVersion" },
                startup["Dimensions"]!.AsArray().Select(d => (string?)d!["Name"]));
            // After StopAsync the newest heartbeat is the shutdown one.
            Assert.Equal("Shutdown", (string?)(await Records("heartbeats")).Last()["MeasureValue"]);
        }

        // The rules and error paths that the jobs rest on

        [Fact]
        public async Task Monitor_OnAMissingBucket_LogsTheError_AndTheOtherMonitorsKeepRunning()
        {
            string bucket = await NewBucket("out/a.txt");
            string local = Directory.CreateTempSubdirectory().FullName;
            // Both monitors share one local directory; the first points at a bucket that does not
            // exist.
            using var host = CreateHost(("missing-" + bucket, local), (bucket, local));

            await host.StartAsync();
            await Until(async () => (await Transfers(bucket)).Count == 1);
            await host.StopAsync();

            Assert.Contains(_log.Errors, error => error.Contains($"Could not check remote \"missing-{bucket}/out/\""));
            Assert.True(File.Exists(Path.Combine(local, "a.txt")));
        }

        [Fact]
        public async Task FailedDownload_KeepsTheObject_LogsNoTransfer_AndIsRetriedOnTheNextPoll()
        {
            string bucket = await NewBucket("out/a.txt");
            // A file where the local folder should be makes the download fail, even for root.
            string local = Path.GetTempFileName();
            using var host = CreateHost((bucket, local));

            await host.StartAsync();
            // Any logged error means the first download attempt has failed.
            await Until(() => Task.FromResult(!_log.Errors.IsEmpty));
            Assert.Equal(new[] { "out/a.txt" }, await Keys(bucket));
            Assert.Empty(await Transfers(bucket));

            // Removing the file lets a later poll create the directory and succeed.
            File.Delete(local);
            await Until(async () => (await Transfers(bucket)).Count == 1);
            await host.StopAsync();

            // A successful download deletes the object, leaving the bucket empty.
            Assert.Empty(await Keys(bucket));
            Assert.Equal("out/a.txt", File.ReadAllText(Path.Combine(local, "a.txt")));
        }

        [Fact]
        public async Task Monitor_QueuesAnObjectOnce_WhileItIsInProgress()
        {
            // Built with no monitors and never started, so the job runner does not drain the
            // queue; IJobQueue is a singleton, so this is the queue the monitor fills.
            using var host = CreateHost();
            var monitor = host.Services.GetRequiredService<IDownloadMonitor>();
            var queue = host.Services.GetRequiredService<IJobQueue>();
            monitor.Initialize(await NewBucket("out/a.txt"), "out/", Path.GetTempPath(), 1);

            monitor.StartMonitor(CancellationToken.None);
            // Spans more than one 1-second interval, giving the monitor a chance to queue the same
            // object again.
            await Task.Delay(1500);
            monitor.StopMonitor();

            // Exactly one job is queued despite repeated polls.
            Assert.True(queue.TryDequeueJob(out _));
            Assert.False(queue.TryDequeueJob(out _));
        }

        [Fact]
        public async Task CallbackService_SwallowsAFailedWrite()
        {
            using var host = CreateHost();
            // Without the transferlogs table the write fails; the finally block restores it for
            // later tests.
            await CallbackTable(host, "DeleteTable");
            try
            {
                string bucket = "test-" + Guid.NewGuid().ToString("N");
                // The random bucket name only makes the remote name unique, so Transfers can prove
                // that nothing was written.
                await host.Services.GetRequiredService<ICallbackService>().SendTransferlog("DOWN", "a.txt", bucket + "/a.txt", 1, 1);

                // Reaching this line shows SendTransferlog did not throw; the failure shows up
                // only as a logged error.
                Assert.Contains(_log.Errors, error => error.StartsWith("Could not send transferlog"));
                Assert.Empty(await Transfers(bucket));
            }
            finally
            {
                await CallbackTable(host, "CreateTable");
            }
        }

        /// <summary>
        /// Turns each (bucket, local path) pair into DownloadMonitors:i:... arguments, the keys
        /// MonitorService reads, with RemotePath fixed to out/ and Interval 1 second. With no pairs
        /// no monitor starts. The host is built but not started, with _log added as a logging
        /// provider so errors reach the tests.
        /// </summary>
        private IHost CreateHost(params (string Bucket, string LocalPath)[] monitors)
        {
            var args = monitors.SelectMany((monitor, i) => new[]
            {
                $"DownloadMonitors:{i}:RemoteBucket={monitor.Bucket}",
                $"DownloadMonitors:{i}:RemotePath=out/",
                $"DownloadMonitors:{i}:LocalPath={monitor.LocalPath}",
                $"DownloadMonitors:{i}:Interval=1"
            });
            return Program.CreateHostBuilder(args.ToArray())
                .ConfigureLogging(logging => logging.AddProvider(_log))
                .Build();
        }

        /// <summary>
        /// Creates a bucket whose objects hold their own keys.
        /// </summary>
        private async Task<string> NewBucket(params string[] keys)
        {
            string bucket = "test-" + Guid.NewGuid().ToString("N");
            await _s3.PutBucketAsync(bucket);
            foreach (string key in keys)
            {
                // Content equals the key, which is what the file-content and filesize assertions
                // rely on.
                await _s3.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = key });
            }
            return bucket;
        }

        private async Task<string[]> Keys(string bucket) =>
            (await _s3.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket })).S3Objects.Select(o => o.Key).ToArray();

        private static async Task<List<JsonNode>> Records(string table)
        {
            // Fetches the whole server state, keeps the tables with the given name in any database
            // and flattens their records.
            var data = JsonNode.Parse(await Http.GetStringAsync(Endpoint + "/moto-api/data.json"))!;
            return data["timestreamwrite"]!["TimestreamTable"]!.AsArray()
                .Where(t => (string?)t!["name"] == table)
                .SelectMany(t => t!["records"]!.AsArray()).ToList()!;
        }

        /// <summary>
        /// Filtering on the bucket prefix of remotename keeps tests apart in the shared
        /// transferlogs table.
        /// </summary>
        private static async Task<List<JsonNode>> Transfers(string bucket) =>
            (await Records("transferlogs")).Where(r => Measure(r, "remotename").StartsWith(bucket + "/")).ToList();

        /// <summary>
        /// First throws if the record has no measure of that name, failing the calling test.
        /// </summary>
        private static string Measure(JsonNode record, string name) =>
            (string)record["MeasureValues"]!.AsArray().First(m => (string?)m!["Name"] == name)!["Value"]!;

        /// <summary>
        /// Deletes or creates the transferlogs table in the account of the role that
        /// CallbackService assumes; moto reads that account off the key in the signature.
        /// </summary>
        private static async Task CallbackTable(IHost host, string action)
        {
            var role = await host.Services.GetRequiredService<IAmazonSecurityTokenService>().AssumeRoleAsync(new AssumeRoleRequest
            {
                RoleArn = "arn:aws:iam::000000000000:role/integration-ingestion-role",
                RoleSessionName = "tests"
            });
            var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = new StringContent("{\"DatabaseName\":\"taltano-integration-callback\",\"TableName\":\"transferlogs\"}",
                    Encoding.UTF8, "application/x-amz-json-1.0")
            };
            request.Headers.Add("X-Amz-Target", "Timestream_20181101." + action);
            // Only the access key id in the Credential part matters, since the server takes the
            // account from it; the other header parts are fixed values.
            request.Headers.TryAddWithoutValidation("Authorization",
                $"AWS4-HMAC-SHA256 Credential={role.Credentials.AccessKeyId}/20260101/eu-central-1/timestream/aws4_request, SignedHeaders=host, Signature=0");
            (await Http.SendAsync(request)).EnsureSuccessStatusCode();
        }

        private static async Task Until(Func<Task<bool>> condition)
        {
            // At most 100 checks, 200 ms apart (about 20 seconds); when time runs out it returns
            // quietly and the following asserts fail instead.
            for (int i = 0; i < 100 && !await condition(); i++)
            {
                await Task.Delay(200);
            }
        }

        /// <summary>
        /// Keeps the messages of the errors that the program logs.
        /// </summary>
        private sealed class LogList : ILoggerProvider, ILogger
        {
            /// <summary>
            /// Concurrent because the host logs from background threads while the test thread
            /// reads.
            /// </summary>
            public ConcurrentQueue<string> Errors { get; } = new ConcurrentQueue<string>();

            /// <summary>
            /// The same instance serves as logger for every category.
            /// </summary>
            public ILogger CreateLogger(string categoryName) => this;

            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            /// <summary>
            /// Only Error and Critical messages are kept; lower levels are dropped.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            {
                if (IsEnabled(logLevel))
                {
                    // Keeps the formatted message, which the tests match by substring or prefix.
                    Errors.Enqueue(formatter(state, exception));
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
