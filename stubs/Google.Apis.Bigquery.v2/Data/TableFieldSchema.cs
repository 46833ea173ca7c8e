// Stand-in for Google.Apis.Bigquery.v2.Data.TableFieldSchema (Google.Apis.Bigquery.v2, not served here): only the members this program calls.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data
{
    /// <summary>One column of a result.</summary>
    public class TableFieldSchema
    {
        [JsonProperty("name")]
        public virtual string Name { get; set; }

        /// <summary>STRING, INTEGER (INT64), FLOAT (FLOAT64), BOOLEAN (BOOL), TIMESTAMP, DATE, DATETIME, TIME, NUMERIC, RECORD...</summary>
        [JsonProperty("type")]
        public virtual string Type { get; set; }
    }
}
