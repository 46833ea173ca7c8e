using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelleNo.Tests;

/// <summary>
/// Starts the program as Program.cs builds it (any public type of its assembly names the entry point), working in a fresh folder (the code keeps its data in
/// ../BIWebIAdb beside its working folder), so each run begins with the shipped schema only.
/// </summary>
public class AppFactory : WebApplicationFactory<CustomExceptionFilter>
{
    public static readonly string WorkDir = Path.Combine(Path.GetTempPath(), "tellenotests-" + Guid.NewGuid().ToString("N"), "src");

    public AppFactory()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Program.sln")))
            root = root.Parent;
        Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_TELLENO", Path.Combine(root.FullName, "001_TelleNo", "src"));
        Directory.CreateDirectory(WorkDir);
        Directory.SetCurrentDirectory(WorkDir);
    }

    public static string DataDir => Path.GetFullPath(Path.Combine(WorkDir, "..", "BIWebIAdb"));

    public HttpClient Browser() => CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFactory>
{
}
