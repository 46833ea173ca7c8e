/*
 * Builds and runs the ASP.NET Core web host. It first registers services: MVC and Razor Pages,
 * cookie authentication, DevExpress reporting and dashboards, Hangfire with SQLite storage and a
 * hosted background service. After Build it sets static helpers and then assembles the request
 * pipeline, whose order matters. A request passes localization, static files, CORS, a context
 * check that can short-circuit it, DevExpress and Hangfire middleware and an error-logging
 * wrapper. Only then do routing, authentication and authorization hand it to the mapped dashboard
 * routes, controllers or pages.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.Security.Claims;
using DevExpress.AspNetCore;
using DevExpress.DashboardAspNetCore;
using DevExpress.Utils;
using DevExpress.XtraReports.Web.Extensions;
using Hangfire;
using System.Threading.Tasks;
using Hangfire.Storage.SQLite;
using TelleNo.Services;
using DevExpress.DataAccess.Web;
using DevExpress.DashboardWeb;
using DevExpress.XtraReports.Web.QueryBuilder.Services;
using TelleNo.Architecture.Web.Controllers;
using DevExpress.XtraReports.UI;
using DevExpress.XtraReports.Web.ReportDesigner.Services;
using Microsoft.AspNetCore.DataProtection;
using DevExpress.XtraReports.Web.WebDocumentViewer;
using DevExpress.DataAccess.Wizard.Services;
using DevExpress.AspNetCore.Reporting;
using Microsoft.AspNetCore.Authorization;
using TelleNo.Architecture.Web.Services;
using TelleNo.Architecture.Web;
internal class Program
{
    private static async Task Main(string[] args)
    {
        // Configurar compatibilidade de serialização do MongoDB
        MongoDbSerializationCompatibility.Configure();
        
        
        var builder = WebApplication.CreateBuilder(args);
        DataFolder.Ensure(builder.Environment.ContentRootPath);
        builder.WebHost.ConfigureKestrel(options =>
        {
            options.Limits.KeepAliveTimeout = TimeSpan.FromMinutes(15);
            options.Limits.RequestHeadersTimeout = TimeSpan.FromMinutes(15);
            // 1024 * 1024 * 1024 = 1,073,741,824 bytes. Kestrel rejects a larger body before any
            // controller sees it.
            options.Limits.MaxRequestBodySize = 1024 * 1024 * 1024; // 1 GB (match IIS config)
            // Null turns off Kestrel's minimum-rate checks, so a slow upload or download is not
            // aborted for being too slow.
            options.Limits.MinRequestBodyDataRate = null;
            options.Limits.MinResponseDataRate = null;
            // Without this, synchronous Read/Write calls on request or response streams throw
            // InvalidOperationException under Kestrel.
            options.AllowSynchronousIO = true; // Match IIS configuration
        });
        // These options only take effect when the app runs in-process under IIS; the Kestrel block
        // above covers self-hosting.
        builder.Services.Configure<IISServerOptions>(options =>
        {
            options.AllowSynchronousIO = true; // Match IIS configuration
            options.MaxRequestBodySize = 1024 * 1024 * 1024; // 1 GB
        });

        // Configure FormOptions for large file uploads (Multipart)
        builder.Services.Configure<FormOptions>(options =>
        {
            options.MultipartBodyLengthLimit = 1024 * 1024 * 1024;  // 1 GB
            // int.MaxValue lifts the framework defaults for a single form value and for multipart
            // section headers, so large form posts are not rejected for those reasons.
            options.ValueLengthLimit = int.MaxValue;
            options.MultipartHeadersLengthLimit = int.MaxValue;
        });
        builder.Services.AddMemoryCache();
        // MVC is registered again further down; the calls add up. This one makes controllers
        // resolvable from the container, and the later one adds the filter, JSON and localization
        // settings.
        builder.Services.AddControllersWithViews().AddControllersAsServices();
        builder.Services.AddRazorPages();
        builder.Services.AddDevExpressControls(options => {
            options.Resources = DevExpress.AspNetCore.ResourcesType.DevExtreme;
            options.UseIntegratedClientSideResources = false;
        });

        // Removing the default providers leaves only the console, and everything below Error,
        // including warnings, is dropped.
        builder.Logging.ClearProviders();
        builder.Logging.AddConsole();
        builder.Logging.SetMinimumLevel(LogLevel.Error);
        builder.Logging.AddFilter("Microsoft", LogLevel.Error);
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Error);
        builder.Logging.AddFilter("Microsoft.AspNetCore.Server.Kestrel", LogLevel.Error);
        builder.Logging.AddFilter("DevExpress", LogLevel.Error);

        // Configuração de antiforgery para suportar chamadas AJAX com headers customizados
        builder.Services.AddAntiforgery(options =>
        {
            // The field and header share one name, so a token can arrive either as a posted form
            // field or as a request header.
            options.FormFieldName = "X-CSRF-TOKEN";
            options.HeaderName = "X-CSRF-TOKEN";
            // Stops the antiforgery system from adding its own X-Frame-Options header to responses
            // that generate tokens.
            options.SuppressXFrameOptionsHeader = true;
        });

        builder.Services.AddControllersWithViews(options =>
        {
            options.Filters.Add(typeof(CustomExceptionFilter)); // Registrar o filtro global
        })
        .AddJsonOptions(options =>
        {
            options.JsonSerializerOptions.PropertyNameCaseInsensitive = true;
            // A null naming policy keeps C# property names as written in JSON output.
            // Case-insensitive reading still accepts camelCase input.
            options.JsonSerializerOptions.PropertyNamingPolicy = null;
            // Raises the nesting limit from the default of 64, so deeply nested payloads serialize
            // instead of throwing.
            options.JsonSerializerOptions.MaxDepth = 256;
        })
    .AddViewLocalization(Microsoft.AspNetCore.Mvc.Razor.LanguageViewLocationExpanderFormat.Suffix)
    .AddDataAnnotationsLocalization()
    .AddRazorRuntimeCompilation();

        builder.Services.AddDistributedMemoryCache();
        HostingEnvironmentHelper.Instance = builder.Environment;
        // Makes legacy code pages such as Windows-1252 available through Encoding.GetEncoding;
        // without it only the built-in encodings resolve.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        // CORS - ADICIONADO PARA CHAMADAS EXTERNAS
        builder.Services.AddCors(options =>
        {
            // The inner builder here is the CORS policy builder, not the WebApplicationBuilder.
            // The policy is applied by name further down.
            options.AddPolicy("MyCors", builder =>
            {
                builder.AllowAnyOrigin()
                       .AllowAnyMethod()
                       .AllowAnyHeader();
            });
        });
        builder.Services.AddHttpContextAccessor();
        builder.Services.AddAuthentication("Cookies")
            .AddCookie(options =>
            {
                // With sliding expiration off, the cookie expires a fixed 500 hours (about 20.8
                // days) after sign-in, however active the user is.
                options.SlidingExpiration = false;
                options.LoginPath = "/Account/Login";
                options.ExpireTimeSpan = TimeSpan.FromHours(500);
            });

        IFileProvider physicalProvider = builder.Environment.ContentRootFileProvider;
        IConfiguration configuration = builder.Configuration;

        // Scoped, so each request resolves its own DashboardConfigurator, built as
        // MultiTenantDashboardConfigurator.
        builder.Services.AddScoped<DashboardConfigurator, MultiTenantDashboardConfigurator>();
        // Chaves temporárias (desenvolvimento): ASP.NET Core gera em %LocalAppData% se não configurar isso.
        builder.Services.AddDataProtection()
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(builder.Environment.ContentRootPath, "ChavesProtegidas")));
        // The SQLite path is relative, so it resolves against the process working directory rather
        // than the content root.
        builder.Services.AddHangfire(configuration => configuration
           .SetDataCompatibilityLevel(CompatibilityLevel.Version_170)
           .UseSimpleAssemblyNameTypeSerializer()
           .UseRecommendedSerializerSettings()
          .UseSQLiteStorage("../BIWebIAdb/Hangfire.sqlite"));

        builder.Services.AddSwaggerGen();
        // With a single worker, Hangfire jobs run one at a time; a long job delays every queued
        // job behind it.
        builder.Services.AddHangfireServer(options =>
        {
            options.WorkerCount = 1; // Reduz de 20 para 1 para não consumir tanta CPU/Memória
        });
        builder.Services.AddHostedService<UazapiSseBackgroundService>();
        builder.Services.AddLocalization(options => options.ResourcesPath = "Resources");
        builder.Services.ConfigureReportingServices(configurator =>
        {
            // Development mode is enabled only in the Development environment.
            if (builder.Environment.IsDevelopment())
            {
                configurator.UseDevelopmentMode();
            }

            // Add a Web Report Designer instance with custom Query Builder services.
            configurator.ConfigureReportDesigner(designerConfigurator =>
            {
                // Enable custom SQL query support in QueryBuilder
                designerConfigurator.EnableCustomSql();
                designerConfigurator.RegisterDataSourceWizardConnectionStringsProvider<MyDataSourceWizardConnectionStringsProvider>(true);
            });
            // Add a Web Document Viewer instance.
            configurator.ConfigureWebDocumentViewer(viewerConfigurator =>
            {
                viewerConfigurator.RegisterConnectionProviderFactory<MyConnectionProviderFactory>();
            });
        });
        // These providers are also registered in the application container, outside the reporting
        // configurator.
        builder.Services.AddScoped<IConnectionProviderFactory, MyConnectionProviderFactory>();
        builder.Services.AddScoped<IConnectionProviderService, MyConnectionProviderService>();
        builder.Services.AddSingleton<IQueryBuilderExceptionHandler, SafeQueryBuilderExceptionHandler>();
        // Each AddSingleton line creates its own instance, so the designer and the viewer get
        // separate SafeReportPreviewExceptionHandler objects.
        builder.Services.AddSingleton<DevExpress.XtraReports.Web.ReportDesigner.Services.IReportDesignerExceptionHandler, SafeReportPreviewExceptionHandler>();
        builder.Services.AddSingleton<DevExpress.XtraReports.Web.WebDocumentViewer.IWebDocumentViewerExceptionHandler, SafeReportPreviewExceptionHandler>();
        // The same handler types are also registered in DevExpress's own containers; those resolve
        // services separately from ASP.NET Core's container.
        DevExpress.XtraReports.Web.ReportDesigner.DefaultReportDesignerContainer.Register<
            DevExpress.XtraReports.Web.ReportDesigner.Services.IReportDesignerExceptionHandler,
            SafeReportPreviewExceptionHandler>();
        DevExpress.XtraReports.Web.WebDocumentViewer.DefaultWebDocumentViewerContainer.Register<
            DevExpress.XtraReports.Web.WebDocumentViewer.IWebDocumentViewerExceptionHandler,
            SafeReportPreviewExceptionHandler>();


        builder.Services.AddAuthorization(options =>
        {
            options.AddPolicy("DashboardPolicy", policy =>
            {
                // Sem autenticação, esta policy libera o acesso apenas às rotas do dashboard
                policy.RequireAssertion(context => {
                    // Authenticated users always pass. An anonymous user passes only when the
                    // resource is the HttpContext and the path begins with the /dashboard segment.
                    // StartsWithSegments matches whole segments, so /dashboard/data passes and
                    // /dashboards fails.
                    if (!context.User.Identity.IsAuthenticated)
                    {
                        // Verifica se a rota é do dashboard antes de liberar
                        if (context.Resource is Microsoft.AspNetCore.Http.DefaultHttpContext httpContext)
                        {
                            return httpContext.Request.Path.StartsWithSegments("/dashboard");
                        }
                        return false;
                    }
                    return true;
                });
            });
        });
        builder.Services.AddHttpClient();
        var app = builder.Build();
        // These need the built service provider and configuration, so they run after Build and
        // before any middleware handles a request.
        ContextManager.Configure(app.Services.GetRequiredService<IHttpContextAccessor>());
        ContextManager.ConfigureTimeouts(app.Configuration);
        if (app.Environment.IsDevelopment())
        {
            app.UseDeveloperExceptionPage();
            app.UseSwagger();
        }
        else
        {
            app.UseExceptionHandler("/Error");
            app.UseHsts();
        }

        // Only the culture cookie provider is kept. A request without that cookie falls back to
        // pt-BR, and the chosen culture is echoed in the Content-Language response header.
        var localizationOptions = new RequestLocalizationOptions
        {
            DefaultRequestCulture = new Microsoft.AspNetCore.Localization.RequestCulture("pt-BR"),
            SupportedCultures = null,
            SupportedUICultures = null,
            ApplyCurrentCultureToResponseHeaders = true
        };
        localizationOptions.RequestCultureProviders.Clear();
        localizationOptions.RequestCultureProviders.Add(new Microsoft.AspNetCore.Localization.CookieRequestCultureProvider());
        // Threads outside the localization middleware, such as background jobs, also default to
        // pt-BR. For example, 1234.5 formats as "1234,5" there.
        System.Globalization.CultureInfo.DefaultThreadCurrentCulture = new System.Globalization.CultureInfo("pt-BR");
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = new System.Globalization.CultureInfo("pt-BR");
        app.UseRequestLocalization(localizationOptions);

        // Static files short-circuit here, so they are served before the CORS and context checks
        // below.
        app.UseStaticFiles();
        app.UseCors("MyCors");

        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;

            // Login pages are exempt, so a user whose context is invalid can still reach the page
            // that creates a new one.
            bool isLoginPage =
                path.Equals("/Login", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/Account/Login", StringComparison.OrdinalIgnoreCase) ||
                path.Equals("/modulos_passagem", StringComparison.OrdinalIgnoreCase);

            string? requestedContextId = ContextManager.GetRequestedContextId(context);
            // Requests that name no context pass straight through; only a requested context that
            // ContextManager rejects is stopped.
            if (!isLoginPage && requestedContextId != null &&
                !ContextManager.HasValidContext(context, requestedContextId))
            {
                context.Response.Headers.CacheControl = "no-store";
                // Only a browser navigation (a GET whose Accept header contains text/html) is
                // redirected, and /DefaultDashboard paths are left out. For example, a fetch to an
                // API path with Accept application/json gets the 401 JSON body instead.
                if (HttpMethods.IsGet(context.Request.Method) &&
                    context.Request.Headers.Accept.ToString().Contains("text/html", StringComparison.OrdinalIgnoreCase) &&
                    !path.StartsWithSegments("/DefaultDashboard"))
                {
                    context.Response.Redirect(context.Request.PathBase + "/Login");
                }
                else
                {
                    context.Response.StatusCode = 401;
                    await context.Response.WriteAsJsonAsync(new { erro = "Sessão inválida ou expirada. Faça login neste navegador." });
                }
                // Returning without calling next ends the pipeline, so no later middleware or
                // endpoint runs.
                return;
            }

            await next();
        });

        app.UseDevExpressControls();
        app.UseHangfireDashboard();
        GlobalJobFilters.Filters.Add(new JobIdFilter());

        // ======================================
        // NOVO MIDDLEWARE GLOBAL COM ERROR.LOG
        // ======================================
        app.Use(async (context, next) =>
        {
            try
            {
                // The callback is registered before next so that it runs for whatever response is
                // produced downstream, just before headers are sent, including the redirect below.
                context.Response.OnStarting(() =>
                {
                    if (context.Response.Headers.ContainsKey("X-Frame-Options"))
                    {
                        context.Response.Headers.Remove("X-Frame-Options");
                    }
                    // Permitir embedding em qualquer origem
                    context.Response.Headers["Content-Security-Policy"] = "frame-ancestors *";
                    return Task.CompletedTask;
                });

                var path = context.Request.Path;

                // ---------------------------------------
                // redirecionamentos
                // ---------------------------------------
                if (path == "/" || path == "")
                {
                    context.Response.Redirect("/Login");
                    return;
                }

                // This is an exact, case-insensitive match, so subpaths such as /DefaultWeb/x are
                // not traced.
                bool traceDefaultWeb = context.Request.Path.Equals("/DefaultWeb", StringComparison.OrdinalIgnoreCase);

                if (traceDefaultWeb)
                {
                    DefaultWebStartupTrace.Start(context.TraceIdentifier);
                }

                // Continua o pipeline normalmente
                await next();

                // This runs only when next completes without throwing; a thrown exception goes
                // through the catch block instead.
                if (traceDefaultWeb)
                {
                    DefaultWebStartupTrace.Write(context.TraceIdentifier, "request-end status=" + context.Response.StatusCode);
                }
            }
            catch (Exception ex)
            {
                if (context.Request.Path.Equals("/DefaultWeb", StringComparison.OrdinalIgnoreCase))
                {
                    DefaultWebStartupTrace.Write(context.TraceIdentifier, "request-error", ex);
                }

                try
                {
                    var logPath = Path.Combine(AppContext.BaseDirectory, "log");
                    Directory.CreateDirectory(logPath);

                    var logFile = Path.Combine(logPath, "Error.log");

                    // ==========================================================
                    // ===== REGRA: APAGAR Error.log SE NÃO FOI MODIFICADO HOJE =====
                    // ==========================================================
                    if (File.Exists(logFile))
                    {
                        // Local time is used. If the file was last written yesterday, the first
                        // error today deletes it and starts a new file, so it only ever holds the
                        // current day's errors.
                        var lastWrite = File.GetLastWriteTime(logFile);

                        if (lastWrite.Date != DateTime.Today)
                        {
                            File.Delete(logFile);
                        }
                    }

                    var logMessage =
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}]\n" +
                        $"SOURCE: Dashboard\n" +
                        $"PATH: {context.Request.Path}\n" +
                        $"QUERY: {context.Request.QueryString}\n" +
                        $"METHOD: {context.Request.Method}\n" +
                        $"EXCEPTION:\n{ex}\n" +
                        $"----------------------------------------\n";

                    await File.AppendAllTextAsync(logFile, logMessage);
                }
                catch
                {
                    // não deixar o erro de log mascarar o erro real
                }

                // A bare throw keeps the original stack trace and lets the exception reach the
                // exception handler or developer page registered earlier.
                throw; // mantém o comportamento padrão
            }
        });
        // Routing must come before authentication and authorization so the authorization
        // middleware can see the selected endpoint and its policies.
        app.UseRouting();
        app.UseAuthentication();
        app.UseAuthorization();
        // Three dashboard endpoints are mapped, each with the same string as route name and URL
        // prefix.
        app.MapDashboardRoute("DefaultWeb", "DefaultWeb");
        app.MapDashboardRoute("DefaultDashboard", "DefaultDashboard");
        app.MapDashboardRoute("Auditoria", "Auditoria");

        app.MapControllers();
        // The default convention is {controller=Home}/{action=Index}/{id?}, alongside
        // attribute-routed controllers from MapControllers.
        app.MapDefaultControllerRoute();
        app.MapRazorPages();

        // This is the root provider; scoped services taken from it must be resolved inside a
        // created scope.
        ProgramGlobal.ServiceProvider = app.Services;
        // Awaited before Run, so it finishes before the server starts listening; if it throws, the
        // application never starts.
        await BiWebVersionHistoryPublisher.ApplyAsync(app.Environment);
        app.Run();
    }
}
