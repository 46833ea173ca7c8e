// Stand-in for DevExpress.XtraReports.Web.ReportDesigner.DefaultReportDesignerContainer (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.Web.ReportDesigner;

public static class DefaultReportDesignerContainer
{
    static readonly Dictionary<Type, Type> registrations = new Dictionary<Type, Type>();
    public static void Register<TService, TImplementation>() where TImplementation : TService { lock (registrations) registrations[typeof(TService)] = typeof(TImplementation); }
    public static Type GetRegistration(Type service) { lock (registrations) return registrations.TryGetValue(service, out var t) ? t : null; }
}
