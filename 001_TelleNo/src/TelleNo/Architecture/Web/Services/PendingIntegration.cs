// PLACEHOLDER until the integration services (issue 16) land: signatures only, replaced by the real types.
using System.Data; using System.Xml.Linq; using TelleNo.Architecture.Web.Controllers;
namespace TelleNo.Architecture.Web.Services {
public static class GoogleTokenService { public static string GetRefreshToken(string e)=>""; public static string GetAccessToken(string e,string a,string b,string c,bool f)=>""; public static void Log(string a,string b,string c){}
  // added for ConexoesController (issue 10), signatures only like the rest:
  public static bool HasRefreshToken(string e)=>false; public static bool RequiresReauth(string e)=>false; public static GoogleApi.ClientAuthenticationInfo BuildClientInfo(string id,string secret,string redirect,string state="")=>new GoogleApi.GoogleClientAuthenticationInfo{ClientID=id,ClientSecret=secret,RedirectUri=redirect,AccessType="offline",State=state}; public static string BuildAuthUrl(string e,string id,string secret,string redirect,string state)=>""; public static void InvalidateCache(string e){} public static void ClearTokens(string e){} }
public static class JsonDashboardSchema { public static void Refresh(XDocument d, BaseController b, string e, string l){} }
public static class ErpConnectionReader { public static bool IsOffline(string s, out string o){o=null;return false;} public static DataTable Consultar(string tipo,string empresa,BaseController c,string servidor,string datasource,string conf)=>new DataTable(); }
public sealed class JsonPeriodReconciliation { public string[] DateFields=[]; public bool Includes(IEnumerable<object> d)=>false; public static JsonPeriodReconciliation From(DataTable t)=>null; public static bool Supports(Uri u)=>false; }
public static class JsonRateioProjection { public static DataTable Expand(DataTable t)=>t; }
}
