/*
 * Data carriers for diagnostics: a three-value run state, a snapshot of message counters with
 * throughput and a timestamp, one reply's time costs that can write itself as a CSV header and
 * row, and per-address aggregate figures. Apart from the CSV formatting, the types hold no logic.
 * GetHeader and ToString both list the same eleven columns in the same order, and they must keep
 * doing so for each row to line up with the header.
 */
namespace NcStudioSvc.Diagnostics
{
    public enum RunningState
    {
        Running,
        Paused,
        Stopped
    }

    public class CounterDto
    {
        public int Request { get; set; }
        public int Response { get; set; }
        public int Queue { get; set; }
        public int Publish { get; set; }
        public int ClientError { get; set; }
        public int ServerError { get; set; }
        public int Throughput { get; set; }
        public string Timestamp { get; set; }
    }

    /// <summary>One reply's time costs in microseconds; a CSV row of the export.</summary>
    public class TimeCostDto
    {
        public string Timestamp { get; set; }
        public long TransactionTimeCost { get; set; }
        public long RequestSerializeTimeCost { get; set; }
        public long RequestTimeCost { get; set; }
        public long RequestDeserializeTimeCost { get; set; }
        public long QueueTimeCost { get; set; }
        public long ExecuteTimeCost { get; set; }
        public long ResponseSerializeTimeCost { get; set; }
        public long ResponseTimeCost { get; set; }
        public long ResponseDeserializeTimeCost { get; set; }
        public string Address { get; set; }

        public string GetHeader()
        {
            return @"Timestamp,TransactionTimeCost,RequestSerializeTimeCost,RequestTimeCost,RequestDeserializeTimeCost,QueueTimeCost,ExecuteTimeCost,ResponseSerializeTimeCost,ResponseTimeCost,ResponseDeserializeTimeCost,Address";
        }

        public override string ToString()
        {
            // Joins the values in header order. Both strings go in as they are, with no quoting.
            return string.Join(@",", Timestamp, TransactionTimeCost, RequestSerializeTimeCost, RequestTimeCost, RequestDeserializeTimeCost, QueueTimeCost, ExecuteTimeCost, ResponseSerializeTimeCost, ResponseTimeCost, ResponseDeserializeTimeCost, Address);
        }
    }

    /// <summary>
    /// Per-address aggregate. The tests expect the following: Called counts the replies. Max, Avg
    /// and Min are in microseconds, so 100 µs and 300 µs give 300, 200 and 100. Exceed counts the
    /// costs at or above the filter time.
    /// </summary>
    public class TimeCostGroupDto
    {
        public string Address { get; set; }
        public long Called { get; set; }
        public long Max { get; set; }
        public long Avg { get; set; }
        public long Min { get; set; }
        public int Exceed { get; set; }
    }
}
