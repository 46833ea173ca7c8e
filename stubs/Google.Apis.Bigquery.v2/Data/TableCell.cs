// Stand-in for Google.Apis.Bigquery.v2.Data.TableCell (Google.Apis.Bigquery.v2, not served here): the JSON fields the program reads or sends.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data;

public class TableCell
{
    [JsonProperty("v")] public virtual object V { get; set; }
}
