// Stand-in for Google.Apis.Bigquery.v2.BigqueryService (Google.Apis.Bigquery.v2, not served here): the service the program builds, on the served Google.Apis BaseClientService.
using Google.Apis.Services;

namespace Google.Apis.Bigquery.v2;

public class BigqueryService : BaseClientService
{
    public BigqueryService(Initializer initializer) : base(initializer)
    {
        Jobs = new JobsResource(this);
    }

    public override string Name => "bigquery";
    public override string BaseUri => BaseUriOverride ?? "https://bigquery.googleapis.com/bigquery/v2/";
    public override string BasePath => "bigquery/v2/";
    public override IList<string> Features => Array.Empty<string>();

    public virtual JobsResource Jobs { get; }

    public class Scope
    {
        public const string Bigquery = "https://www.googleapis.com/auth/bigquery";
    }
}
