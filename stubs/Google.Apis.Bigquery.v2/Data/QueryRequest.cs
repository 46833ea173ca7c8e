// Stand-in for Google.Apis.Bigquery.v2.Data.QueryRequest (Google.Apis.Bigquery.v2, not served here): only the members this program calls.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data
{
    /// <summary>The JSON body of jobs.query.</summary>
    public class QueryRequest
    {
        /// <summary>The SQL text to run.</summary>
        [JsonProperty("query")]
        public virtual string Query { get; set; }

        /// <summary>False for standard (GoogleSQL) syntax; the server takes true when it is left out.</summary>
        [JsonProperty("useLegacySql")]
        public virtual bool? UseLegacySql { get; set; }
    }
}
