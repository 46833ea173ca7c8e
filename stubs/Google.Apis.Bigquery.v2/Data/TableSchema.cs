// Stand-in for Google.Apis.Bigquery.v2.Data.TableSchema (Google.Apis.Bigquery.v2, not served here): the JSON fields the program reads or sends.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data;

public class TableSchema
{
    [JsonProperty("fields")] public virtual IList<TableFieldSchema> Fields { get; set; }
}
