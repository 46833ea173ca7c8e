// PLACEHOLDER until the integration services (issue 16) land: signatures only, replaced by the real types.
using System.Data; using System.Xml.Linq; using TelleNo.Architecture.Web.Controllers;
namespace TelleNo.Architecture.Web.Services {
public static class GoogleTokenService { public static string GetRefreshToken(string e)=>""; public static string GetAccessToken(string e,string a,string b,string c,bool f)=>""; public static void Log(string a,string b,string c){} }
public static class JsonDashboardSchema { public static void Refresh(XDocument d, BaseController b, string e, string l){} }
public static class ErpConnectionReader { public static bool IsOffline(string s, out string o){o=null;return false;} }
public sealed class JsonPeriodReconciliation { public string[] DateFields=[]; public bool Includes(IEnumerable<object> d)=>false; public static JsonPeriodReconciliation From(DataTable t)=>null; }
public static class JsonRateioProjection { public static DataTable Expand(DataTable t)=>t; }
public static partial class JsonApiConnectionReader { static Task<DataTable> ReadAsync(string a,string b,string c,JsonApiOptions o,CancellationToken t,bool x,Action<string,int> p,object q=null,bool y=false,Func<DataTable, CancellationToken, Task> s=null)=>Task.FromResult(new DataTable()); }
}
