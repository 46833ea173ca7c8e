/*
 * Handles two jobs for MVC actions. Unhandled exceptions are appended to log/Error.log under the
 * content root. Actions under /DefaultDashboard are wrapped with stage reports to
 * DashboardRequestDiagnostics, carrying timing, status and chosen query values. AddToLog is static
 * and guarded by a static semaphore, so every caller shares one writer, keeps one file per day and
 * never sees a logging failure.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Mvc.Filters;
using DevExpress.DashboardCommon;

public class CustomExceptionFilter : IExceptionFilter, IAsyncActionFilter
{

    IWebHostEnvironment Env;
    /// <summary>
    /// Static, so the one-writer gate holds across every filter instance.
    /// </summary>
    private static readonly SemaphoreSlim _logGate = new SemaphoreSlim(1, 1);
    public CustomExceptionFilter(IWebHostEnvironment environment)
    {
        Env = environment;
    }

    public void OnException(ExceptionContext context)
    {
        DashboardRequestDiagnostics.Write("callback.exception", error: context.Exception);
        string Filenamef = Path.Combine(Env.ContentRootPath, "log", "Error.log");
        AddToLog(context.Exception, Filenamef);
    }

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // Any other path runs the action with no header, timing or reports.
        if(context.HttpContext.Request.Path.StartsWithSegments("/DefaultDashboard") == false)
        {
            await next();
            return;
        }

        // Set before next() runs, while the response has not started.
        context.HttpContext.Response.Headers["X-MyBI-RequestId"] = context.HttpContext.TraceIdentifier;
        // Keeps only the listed keys, matched case-insensitively, and cuts each value to 256
        // characters; a 300-character dashboardId is reported as its first 256.
        var details = context.HttpContext.Request.Query
            .Where(p => new[] { "dashboardId", "itemName", "dashboardItemName", "dataSourceId", "dataSourceName" }
                .Contains(p.Key, StringComparer.OrdinalIgnoreCase))
            .ToDictionary(p => p.Key, p => p.Value.ToString().Substring(0, Math.Min(p.Value.ToString().Length, 256)));
        DashboardRequestDiagnostics.Write("callback.start", new { details });
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var executed = await next();
            DashboardRequestDiagnostics.Write("callback.end", new
            {
                elapsedMilliseconds = stopwatch.ElapsedMilliseconds,
                statusCode = (executed.Result as Microsoft.AspNetCore.Mvc.ObjectResult)?.StatusCode
                    ?? (executed.Result as Microsoft.AspNetCore.Mvc.StatusCodeResult)?.StatusCode
                    ?? context.HttpContext.Response.StatusCode,
                handled = executed.ExceptionHandled
            }, executed.Exception);
        }
        catch(Exception ex)
        {
            DashboardRequestDiagnostics.Write("callback.throw", error: ex);
            // Rethrown after reporting so the pipeline still handles the exception.
            throw;
        }
    }

    public static void AddToLog(Exception exception, string path)
    {
        var gateAcquired = false;
        try
        {
            // Waits at most 2 seconds; if another writer still holds the gate, this entry is
            // dropped rather than blocking.
            gateAcquired = _logGate.Wait(TimeSpan.FromSeconds(2));
            if(!gateAcquired)
                return;

            var directory = Path.GetDirectoryName(path);
            if(!string.IsNullOrWhiteSpace(directory))
                Directory.CreateDirectory(directory);

            if(File.Exists(path))
            {
                var modified = File.GetLastWriteTime(path);
                // Daily rotation: a file last written on an earlier day is deleted, so Error.log
                // holds only today's entries.
                if(modified.Date != DateTime.Today)
                    File.Delete(path);
            }

            var sb = new StringBuilder();
            sb.AppendLine(DateTime.Now.ToLocalTime().ToString("F"));
            GetExceptionInfo(exception, sb);
            sb.AppendLine($"------------------------------------------------------------{Environment.NewLine}");

            using (var file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.Read))
            using (var writer = new StreamWriter(file, Encoding.UTF8))
            {
                writer.Write(sb.ToString());
            }
        }
        catch(IOException)
        {
            return;
        }
        catch(UnauthorizedAccessException)
        {
            return;
        }
        catch
        {
            return;
        }
        finally
        {
            // Released only when acquired, so a timed-out wait never releases a slot it does not
            // hold.
            if(gateAcquired)
                _logGate.Release();
        }
    }
    /// <summary>
    /// Writes type, message and stack trace, then recurses into each data-loading error's inner
    /// exception and the InnerException chain, so nested causes follow their parent.
    /// </summary>
    private static void GetExceptionInfo(Exception exception, StringBuilder sb)
    {
        sb.AppendLine(exception.GetType().ToString());
        sb.AppendLine(exception.Message);
        sb.AppendLine("Stack Trace: ");
        sb.AppendLine(exception.StackTrace);
        if(exception is DashboardDataLoadingException)
        {
            foreach (var error in ((DashboardDataLoadingException)exception).Errors)
            {
                sb.AppendLine("InnerException: ");
                GetExceptionInfo(error.InnerException, sb);
            }
        }
        if (exception.InnerException != null)
        {
            sb.AppendLine("InnerException: ");
            GetExceptionInfo(exception.InnerException, sb);
        }
    }
}
