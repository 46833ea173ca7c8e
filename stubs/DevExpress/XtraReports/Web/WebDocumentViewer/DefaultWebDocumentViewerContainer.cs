// Stand-in for DevExpress.XtraReports.Web.WebDocumentViewer.DefaultWebDocumentViewerContainer (DevExpress Reporting, not available here): only the members this program calls.

namespace DevExpress.XtraReports.Web.WebDocumentViewer;

public static class DefaultWebDocumentViewerContainer
{
    static readonly Dictionary<Type, Type> registrations = new Dictionary<Type, Type>();
    public static void Register<TService, TImplementation>() where TImplementation : TService { lock (registrations) registrations[typeof(TService)] = typeof(TImplementation); }
    public static Type GetRegistration(Type service) { lock (registrations) return registrations.TryGetValue(service, out var t) ? t : null; }
}
