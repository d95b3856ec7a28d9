// Stand-in for the AWS package AWSSDK.TimestreamWrite, which no package registry reachable here
// serves. It holds only the members that CallbackService calls and does their real work:
// WriteRecordsAsync posts the request as AWS JSON 1.0, SigV4-signed, to AWS_ENDPOINT_URL when that
// is set, else to the region's ingest endpoint (no endpoint discovery).
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Auth;
using Amazon.TimestreamWrite.Model;

namespace Amazon.TimestreamWrite
{
    /// <summary>
    /// Writes records into Amazon Timestream tables.
    /// </summary>
    public interface IAmazonTimestreamWrite
    {
        Task<WriteRecordsResponse> WriteRecordsAsync(WriteRecordsRequest request, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Data type of a measure value; written to the wire as its name.
    /// </summary>
    public enum MeasureValueType
    {
        VARCHAR,
        MULTI,
        BIGINT
    }

    /// <summary>
    /// Timestream Write client signing each request with the given credentials for the given region.
    /// </summary>
    public class AmazonTimestreamWriteClient : IAmazonTimestreamWrite
    {
        private const string ContentType = "application/x-amz-json-1.0";
        private static readonly HttpClient _http = new HttpClient();
        private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() }
        };
        private readonly AWSCredentials _credentials;
        private readonly RegionEndpoint _region;
        private readonly Uri _endpoint;

        public AmazonTimestreamWriteClient(AWSCredentials credentials, RegionEndpoint region)
        {
            _credentials = credentials;
            _region = region;
            _endpoint = new Uri(Environment.GetEnvironmentVariable("AWS_ENDPOINT_URL")
                ?? $"https://ingest.timestream.{region.SystemName}.amazonaws.com");
        }

        /// <summary>
        /// Sends one WriteRecords call; an answer that isn't 2xx throws with the service's message.
        /// </summary>
        public async Task<WriteRecordsResponse> WriteRecordsAsync(WriteRecordsRequest request, CancellationToken cancellationToken = default)
        {
            byte[] body = JsonSerializer.SerializeToUtf8Bytes(request, _jsonOptions);
            ImmutableCredentials credentials = _credentials.GetCredentials();
            DateTime signedAt = DateTime.UtcNow;
            var headers = new SortedDictionary<string, string>(StringComparer.Ordinal)
            {
                ["content-type"] = ContentType,
                ["host"] = _endpoint.Authority,
                ["x-amz-date"] = signedAt.ToString("yyyyMMdd'T'HHmmss'Z'"),
                ["x-amz-target"] = "Timestream_20181101.WriteRecords"
            };
            if (credentials.UseToken)
            {
                headers["x-amz-security-token"] = credentials.Token;
            }
            string signedHeaders = string.Join(";", headers.Keys);
            string canonicalRequest = $"POST\n{_endpoint.AbsolutePath}\n\n"
                + string.Concat(headers.Select(h => $"{h.Key}:{h.Value}\n"))
                + $"\n{signedHeaders}\n{Convert.ToHexStringLower(SHA256.HashData(body))}";
            var signature = AWS4Signer.ComputeSignature(credentials, _region.SystemName, signedAt, "timestream", signedHeaders, canonicalRequest);

            using var message = new HttpRequestMessage(HttpMethod.Post, _endpoint) { Content = new ByteArrayContent(body) };
            message.Content.Headers.ContentType = new MediaTypeHeaderValue(ContentType);
            foreach (var header in headers.Where(h => h.Key.StartsWith("x-amz-")))
            {
                message.Headers.Add(header.Key, header.Value);
            }
            message.Headers.TryAddWithoutValidation("Authorization", signature.ForAuthorizationHeader);

            using var response = await _http.SendAsync(message, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                string answer = await response.Content.ReadAsStringAsync(cancellationToken);
                JsonNode? error = JsonNode.Parse(answer);
                throw new AmazonServiceException((string?)(error?["message"] ?? error?["Message"]) ?? answer,
                    ErrorType.Unknown, (string?)error?["__type"], null, response.StatusCode);
            }
            return new WriteRecordsResponse();
        }
    }
}
