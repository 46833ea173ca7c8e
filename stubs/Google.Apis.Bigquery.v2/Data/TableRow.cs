// Stand-in for Google.Apis.Bigquery.v2.Data.TableRow (Google.Apis.Bigquery.v2, not served here): the JSON fields the program reads or sends.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data;

public class TableRow
{
    [JsonProperty("f")] public virtual IList<TableCell> F { get; set; }
}
