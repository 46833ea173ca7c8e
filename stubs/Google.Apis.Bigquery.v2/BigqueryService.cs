// Stand-in for Google.Apis.Bigquery.v2.BigqueryService (Google.Apis.Bigquery.v2, not served here): only the members this program calls.
using Google.Apis.Services;

namespace Google.Apis.Bigquery.v2
{
    /// <summary>
    /// A client of the BigQuery v2 REST API. Authentication, retries and JSON are those of the
    /// served Google.Apis library: pass a credential as the initializer's HttpClientInitializer.
    /// </summary>
    public class BigqueryService : BaseClientService
    {
        private const string DefaultBaseUri = "https://bigquery.googleapis.com/bigquery/v2/";

        public BigqueryService(Initializer initializer)
            : base(initializer)
        {
            Jobs = new JobsResource(this);
        }

        public virtual JobsResource Jobs { get; }

        public override string Name => "bigquery";

        /// <summary>The API root; the initializer's BaseUri replaces it when set.</summary>
        public override string BaseUri => BaseUriOverride ?? DefaultBaseUri;

        public override string BasePath => "bigquery/v2/";

        public override IList<string> Features => Array.Empty<string>();

        /// <summary>OAuth 2.0 scopes of the API.</summary>
        public static class Scope
        {
            /// <summary>View and manage your data in Google BigQuery.</summary>
            public const string Bigquery = "https://www.googleapis.com/auth/bigquery";
        }
    }
}
