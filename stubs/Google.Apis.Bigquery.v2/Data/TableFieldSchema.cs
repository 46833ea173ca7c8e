// Stand-in for Google.Apis.Bigquery.v2.Data.TableFieldSchema (Google.Apis.Bigquery.v2, not served here): the JSON fields the program reads or sends.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data;

public class TableFieldSchema
{
    [JsonProperty("name")] public virtual string Name { get; set; }
    [JsonProperty("type")] public virtual string Type { get; set; }
    [JsonProperty("mode")] public virtual string Mode { get; set; }
}
