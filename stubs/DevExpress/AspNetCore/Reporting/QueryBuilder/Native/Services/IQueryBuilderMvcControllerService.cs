// Stand-in for DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services.IQueryBuilderMvcControllerService (DevExpress Reporting ASP.NET Core, not available here): only the members this program calls.

namespace DevExpress.AspNetCore.Reporting.QueryBuilder.Native.Services;

public interface IQueryBuilderMvcControllerService
{
}
