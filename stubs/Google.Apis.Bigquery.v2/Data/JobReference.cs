// Stand-in for Google.Apis.Bigquery.v2.Data.JobReference (Google.Apis.Bigquery.v2, not served here): only the members this program calls.
using Newtonsoft.Json;

namespace Google.Apis.Bigquery.v2.Data
{
    /// <summary>Names a job.</summary>
    public class JobReference
    {
        [JsonProperty("jobId")]
        public virtual string JobId { get; set; }

        [JsonProperty("location")]
        public virtual string Location { get; set; }
    }
}
