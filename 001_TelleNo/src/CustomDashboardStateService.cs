/*
 * Restores dashboard state from the "dashboardState" request cookie by URL-decoding it and loading
 * it as JSON into a new DashboardState. The dashboard ID and XML are not consulted, so every
 * dashboard gets the same state.
 */
using DevExpress.DashboardAspNetCore;
using DevExpress.DashboardCommon;
using DevExpress.DashboardWeb;
using Microsoft.AspNetCore.Http;
using System.Web;
using System.Xml.Linq;

public class CustomDashboardStateService : IDashboardStateService
{
    private IHttpContextAccessor contextAccessor;
    public CustomDashboardStateService(IHttpContextAccessor contextAccessor)
    {
        this.contextAccessor = contextAccessor;
    }

    public DashboardState GetState(string dashboardId, XDocument dashboard)
    {
        var dashboardState = contextAccessor?.HttpContext?.Request.Cookies["dashboardState"];
        if (dashboardState != null)
        {
            DashboardState state = new DashboardState();
            state.LoadFromJson(HttpUtility.UrlDecode(dashboardState));
            return state;
        }
        // Reached when there is no cookie or no current HTTP context.
        return null;
    }
}
