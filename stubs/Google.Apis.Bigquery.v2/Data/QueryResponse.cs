// Stand-in for Google.Apis.Bigquery.v2.Data.QueryResponse (Google.Apis.Bigquery.v2, not served here): the JSON fields the program reads or sends.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data;

public class QueryResponse
{
    [JsonProperty("rows")] public virtual IList<TableRow> Rows { get; set; }
    [JsonProperty("schema")] public virtual TableSchema Schema { get; set; }
    [JsonProperty("jobComplete")] public virtual bool? JobComplete { get; set; }
    [JsonProperty("totalRows")] public virtual ulong? TotalRows { get; set; }
}
