/*
 * Writes heartbeat and transfer-log records to two Amazon Timestream tables, using credentials
 * from an assumed IAM role. Each send method builds its dimension list on first use and caches it
 * in a field. It then creates one record stamped with the current UTC time in Unix milliseconds
 * and writes it through GetClientAsync. That client is reused until five minutes before its
 * credentials expire. The account number comes from STS caller identity and the device id from the
 * registry; each is fetched once and cached, and the account also names the role session. Errors
 * in either send method are logged rather than thrown to the caller.
 */
using System.Net;
using Amazon;
using Amazon.SecurityToken;
using Amazon.SecurityToken.Model;
using Amazon.TimestreamWrite;
using Amazon.TimestreamWrite.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System.Reflection;

namespace TaltaNo.FileTransfer.App
{
    public class CallbackService : ICallbackService
    {
        /// <summary>
        /// Requested session length in seconds (3600 is one hour); GetClientAsync renews five
        /// minutes before the expiration STS returns.
        /// </summary>
        private readonly int tokenTTL = 3600;
        private readonly string roleArn = "arn:aws:iam::000000000000:role/integration-ingestion-role";
        private readonly string database = "taltano-integration-callback";
        private readonly string table_heartbeats = "heartbeats";
        private readonly string table_transfers = "transferlogs";
        private readonly ILogger<CallbackService> _logger;
        private readonly IAmazonSecurityTokenService _sts;
        /// <summary>
        /// Built on the first successful send of each kind and reused for every later record, so a
        /// changed hostname or account is only seen by a new instance.
        /// </summary>
        private List<Dimension>? _heartbeatDimensions;
        private string? _accountNo;
        private string? _deviceId;
        private List<Dimension>? _transfersDimensions;
        /// <summary>
        /// Starts at the DateTime default, but _client is null then, so the first call builds a
        /// client.
        /// </summary>
        private DateTime _tokenExpiration;
        private IAmazonTimestreamWrite? _client;

        public CallbackService(ILogger<CallbackService> logger, IAmazonSecurityTokenService sts)
        {
            _logger = logger;
            _sts = sts;
        }

        private async Task<IAmazonTimestreamWrite> GetClientAsync()
        {
            // Renews when there is no client yet or when less than five minutes remain:
            // credentials expiring at 12:00 are replaced by any call from 11:55 onward.
            if (_client == null || _tokenExpiration.AddMinutes(-5) < DateTime.Now)
            {
                _logger.LogDebug("Creating new Timestream client...");
                var assumeRequest = new AssumeRoleRequest()
                {
                    RoleSessionName = "IntegrationApp" + await GetAccountNo(),
                    RoleArn = roleArn,
                    DurationSeconds = tokenTTL
                };
                var assumeResult = await _sts.AssumeRoleAsync(assumeRequest);
                _tokenExpiration = assumeResult.Credentials.Expiration;
                // The client's region is fixed here to EU Central 1.
                _client = new AmazonTimestreamWriteClient(assumeResult.Credentials, Amazon.RegionEndpoint.EUCentral1);
            }
            return _client;
        }

        private async Task<string> GetAccountNo()
        {
            // Cached only after a successful STS call; if the call throws, the field stays null
            // and the next call tries again.
            if (_accountNo == null)
            {
                var getCallerResponse = await _sts.GetCallerIdentityAsync(new GetCallerIdentityRequest());
                _accountNo = getCallerResponse.Account;
            }
            return _accountNo;
        }

        private async Task<string> GetDeviceId()
        {
            if (_deviceId == null)
            {
                // Uses the Windows registry's MachineGuid as the machine id. A missing key or
                // value falls back to "unknown", and that fallback is cached as well.
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key != null)
                {
                    object? machineGuid = key.GetValue("MachineGuid");
                    if (machineGuid != null)
                    {
                        _deviceId = machineGuid.ToString();
                    }
                    else
                    {
                        _deviceId = "unknown";
                    }
                }
                else
                {
                    _deviceId = "unknown";
                }
            }
            return _deviceId ?? "(unknown)";
        }

        /// <summary>
        /// eventtype becomes the VARCHAR measure value; HeartBeatService passes "Startup",
        /// "Shutdown" or the default "Heartbeat".
        /// </summary>
        public async Task SendHeartbeat(string eventtype = "Heartbeat")
        {
            try
            {
                if (_heartbeatDimensions == null)
                {
                    var hostname = Dns.GetHostName();
                    var asmInfo = typeof(CallbackService).Assembly.GetName();

                    // If any lookup in this initializer throws, the field stays null and the list
                    // is rebuilt on the next heartbeat. appVersion is null when the assembly
                    // carries no version.
                    _heartbeatDimensions = new List<Dimension>()
                    {
                        new Dimension() { Name = "account", Value =  await GetAccountNo() },
                        new Dimension() { Name = "hostname", Value = hostname},
                        new Dimension() { Name = "deviceid", Value = await GetDeviceId() },
                        new Dimension() { Name = "appVersion", Value = asmInfo.Version?.ToString() },
                    };
                    // These repeated lookups return the cached values, so they make no further STS
                    // or registry calls.
                    _logger.LogDebug("Refreshed cached version of account to " + await GetAccountNo());
                    _logger.LogDebug("Refreshed cached version of hostname to " + hostname);
                    _logger.LogDebug("Refreshed cached version of deviceid to " + await GetDeviceId());
                    _logger.LogDebug("Refreshed cached version of appVersion to " + asmInfo.Version?.ToString());
                }

                var writeRecordsRequest = new WriteRecordsRequest
                {
                    DatabaseName = database,
                    TableName = table_heartbeats,
                    Records = new List<Record>
                    {
                        new Record
                        {
                            // Every heartbeat record shares this one cached list.
                            Dimensions = _heartbeatDimensions,
                            MeasureName = "eventtype",
                            MeasureValue = eventtype,
                            MeasureValueType = MeasureValueType.VARCHAR,
                            Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
                        }
                    }
                };

                // The client is fetched inside the try, so a failed role assumption is caught and
                // logged the same way as a failed write.
                var client = await GetClientAsync();
                await client.WriteRecordsAsync(writeRecordsRequest);
                _logger.LogInformation($"Heartbeat sent with type {eventtype}!");
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not its type or stack trace.
                _logger.LogError("Could not send heartbeat due to error! Error message follows ");
                _logger.LogError(ex.Message);
            }
        }

        /// <summary>
        /// Writes one multi-measure record. Size is in bytes and duration in milliseconds as
        /// DownloadJob supplies them; size may be -1 when FileHelper couldn't measure the file.
        /// </summary>
        public async Task SendTransferlog(string direction, string localfilename, string remotefilename, long filesize, long duration)
        {
            try
            {
                if (_transfersDimensions == null)
                {
                    var hostname = Dns.GetHostName();
                    // Same dimensions as heartbeats except appVersion, and cached separately.
                    _transfersDimensions = new List<Dimension>()
                    {
                        new Dimension() { Name = "account", Value =  await GetAccountNo() },
                        new Dimension() { Name = "hostname", Value = hostname},
                        new Dimension() { Name = "deviceid", Value = await GetDeviceId() }
                    };
                    _logger.LogDebug("Refreshed cached version of account to " + await GetAccountNo());
                    _logger.LogDebug("Refreshed cached version of hostname to " + hostname);
                    _logger.LogDebug("Refreshed cached version of deviceid to " + await GetDeviceId());
                }

                var writeRecordsRequest = new WriteRecordsRequest
                {
                    DatabaseName = database,
                    TableName = table_transfers,
                    Records = new List<Record>
                    {
                        new Record
                        {
                            Dimensions = _transfersDimensions,
                            MeasureName = "NA",
                            MeasureValueType = MeasureValueType.MULTI,
                            MeasureValues = new List<MeasureValue>
                            {
                                new MeasureValue() { Name = "direction", Value = direction, Type = MeasureValueType.VARCHAR },
                                new MeasureValue() { Name = "localname", Value = localfilename, Type = MeasureValueType.VARCHAR },
                                new MeasureValue() { Name = "remotename", Value = remotefilename, Type = MeasureValueType.VARCHAR },
                                new MeasureValue() { Name = "filesize", Value = filesize.ToString(), Type = MeasureValueType.BIGINT},
                                new MeasureValue() { Name = "duration", Value = duration.ToString(), Type = MeasureValueType.BIGINT}
                            },
                            Time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString()
                        }
                    }
                };

                var client = await GetClientAsync();
                await client.WriteRecordsAsync(writeRecordsRequest);
                _logger.LogInformation($"Transferlog sent!");
            }
            catch (Exception ex)
            {
                _logger.LogError("Could not send transferlog due to error! Error message follows ");
                _logger.LogError(ex.Message);
            }
        }
    }
}
