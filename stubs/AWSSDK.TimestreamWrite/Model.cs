// Stand-in for the request and record shapes of the AWS package AWSSDK.TimestreamWrite, which no
// package registry reachable here serves; only the members that CallbackService sets.
namespace Amazon.TimestreamWrite.Model
{
    /// <summary>
    /// Records to write into one table of one database.
    /// </summary>
    public class WriteRecordsRequest
    {
        public string? DatabaseName { get; set; }
        public string? TableName { get; set; }
        public List<Record>? Records { get; set; }
    }

    /// <summary>
    /// Answer of a successful WriteRecords call.
    /// </summary>
    public class WriteRecordsResponse
    {
    }

    /// <summary>
    /// One time-series data point: a single measure value, or several with MULTI.
    /// </summary>
    public class Record
    {
        public List<Dimension>? Dimensions { get; set; }
        public string? MeasureName { get; set; }
        public string? MeasureValue { get; set; }
        public MeasureValueType? MeasureValueType { get; set; }
        public List<MeasureValue>? MeasureValues { get; set; }
        public string? Time { get; set; }
    }

    /// <summary>
    /// A metadata attribute of a record.
    /// </summary>
    public class Dimension
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
    }

    /// <summary>
    /// One named value of a multi-measure record.
    /// </summary>
    public class MeasureValue
    {
        public string? Name { get; set; }
        public string? Value { get; set; }
        public MeasureValueType? Type { get; set; }
    }
}
