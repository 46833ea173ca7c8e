// Stand-in for Google.Apis.Bigquery.v2.Data.QueryRequest (Google.Apis.Bigquery.v2, not served here): the JSON fields the program reads or sends.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data;

public class QueryRequest
{
    [JsonProperty("query")] public virtual string Query { get; set; }
    [JsonProperty("useLegacySql")] public virtual bool? UseLegacySql { get; set; }
}
